/*
 * Checks the server-side end-of-game reward and its client display. On GameEnded, the provider
 * gives each signed-in, non-anonymous player XP equal to their score under the season XP
 * attribute, and currency equal to score times the ratio. The XP is clamped at the last level's
 * XP, and rewards are given only in public, non-custom rooms of a mode with rewards on. The client
 * test feeds ShowGameReward into GameRewardsView and reads its texts and level bar. The Levels
 * asset has a diff of 100 and 10 levels, so the XP cap is 5500.
 */
using MasterServerToolkit.MasterServer;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xsolla.Core;
using Xunit;
using static RewardsScene;

public class GameEndRewardsTests : EngineTest
{
    /// <summary>
    /// Season S1 makes the XP attribute key S1_XP.
    /// </summary>
    private static LevelsInfo Levels() => SO<LevelsInfo>(("_diff", 100), ("_maxLevel", 10), ("_season", "S1"));

    private static GameEndRewardsProvider Provider(RoomOptions room, bool rewardsOn)
    {
        GameEndRewardsProvider provider = null;
        // The provider sits on the game server object with its own XsollaServer, paying coins at 2
        // per point of score.
        var game = Server(Mode(rewards: rewardsOn, states: SO<WaitingForPlayers>()), room, extra: (go, g) =>
            provider = go.AddComponent<GameEndRewardsProvider>().Set("_game", g).Set("_serverXsolla", go.AddComponent<XsollaServer>())
                .Set("_levelsInfo", Levels()).Set("_currencySKU", "coins").Set("_currencyToXPRatio", 2));
        // Waits up to 3 s for the game mode's ClientServerInteractor before the test adds players.
        EngineHost.RunUntil(() => game.GameMode.ClientServerInteractor != null, 3f);
        return provider;
    }

    /// <summary>
    /// Creates a player bound to an Xsolla id and sets the networked score and anonymous flag that
    /// decide its reward.
    /// </summary>
    private static Player Scored(ulong id, string xsollaId, int score, bool anonymous = false)
    {
        var player = Player(id, xsollaId);
        player.Network.NetworkScore.Value = score;
        player.Network.NetworkAnonymous.Value = anonymous;
        return player;
    }

    [Fact]
    public void GameEndGivesEachLoggedInPlayerScoreAsXpAndScoreTimesRatioAsCurrency()
    {
        XsollaBackend.Reset();
        var a = XsollaBackend.Register("a", "p");
        var b = XsollaBackend.Register("b", "p");
        var c = XsollaBackend.Register("c", "p");
        XsollaBackend.SetAttribute(b.Id, "S1_XP", "5450");
        var provider = Provider(Room(isPublic: true), rewardsOn: true);
        Scored(1, a.Id, 120);
        Scored(2, b.Id, 100);
        // c is anonymous, so its account must stay untouched.
        Scored(3, c.Id, 80, anonymous: true);
        EngineHost.Step();

        provider.GameEnded();
        // Gives the grants started by GameEnded 2.1 s of engine time to reach the backend.
        EngineHost.Run(2.1f);

        Assert.True(XsollaBackend.TryGetAttribute(a.Id, "S1_XP", out string xp));
        Assert.Equal("120", xp);
        // 120 × ratio 2 = 240 coins.
        Assert.Equal(240, a.Balances["coins"]);
        // b starts at 5450; adding 100 gives 5550, which is above the 5500 cap.
        Assert.True(XsollaBackend.TryGetAttribute(b.Id, "S1_XP", out xp));
        Assert.Equal("5500", xp); // clamped to the XP of the last level
        Assert.Equal(200, b.Balances["coins"]);
        Assert.False(XsollaBackend.TryGetAttribute(c.Id, "S1_XP", out _));
        Assert.Empty(c.Balances);
    }

    /// <summary>
    /// The rows are a private room, a public room that was private (custom), and a public room in a
    /// mode with rewards off; every one must grant nothing.
    /// </summary>
    [Theory]
    [InlineData(false, false, true)]
    [InlineData(true, true, true)]
    [InlineData(true, false, false)]
    public void NoRewardsInPrivateOrCustomRoomsOrWhenTheModeHasThemOff(bool isPublic, bool wasPrivate, bool rewardsOn)
    {
        XsollaBackend.Reset();
        var a = XsollaBackend.Register("a", "p");
        var provider = Provider(Room(isPublic, wasPrivate), rewardsOn);
        Scored(1, a.Id, 120);
        EngineHost.Step();

        provider.GameEnded();
        EngineHost.Run(2.1f);

        Assert.False(XsollaBackend.TryGetAttribute(a.Id, "S1_XP", out _));
        Assert.Empty(a.Balances);
    }

    [Fact]
    public void ClientShowsTheRewardOnItsLevelBar()
    {
        XsollaBackend.Reset();
        // Starting XP of 250 is level 1, since 100 ≤ 250 < 300.
        SignIn("player", ("S1_XP", "250"));
        GameRewardsView view = null;
        EngineHost.Build(() =>
        {
            var go = new GameObject("Rewards");
            var follow = Child(go, "Follow").AddComponent<Smooth_Follow>();
            follow.to = Child(go, "Show").transform;
            var bar = go.AddComponent<LevelBar>().Set("_levelsInfo", Levels()).Set("_bar", go.AddComponent<Image>());
            foreach (var field in new[] { "_from", "_to", "_progress" }) bar.Set(field, Child(go, field).AddComponent<TextMeshProUGUI>());
            view = go.AddComponent<GameRewardsView>().Set("_levelsInfo", Levels()).Set("_follow", follow)
                .Set("_hidePoint", Child(go, "Hide").transform).Set("_visuals", Child(go, "Visuals")).Set("_levelBar", bar)
                .Set("_xp", go.AddComponent<ParticleSystem>()).Set("_coins", Child(go, "Coins").AddComponent<ParticleSystem>())
                .Set("audioSource", go.AddComponent<AudioSource>())
                .Set("_xpReward", Child(go, "Xp").AddComponent<TextMeshProUGUI>()).Set("_coinsReward", Child(go, "Coin").AddComponent<TextMeshProUGUI>());
        });
        EngineHost.Step();
        Host();
        // The player's data points at the view, so the networked reward call reaches it.
        var player = Player(0, "id", d => d.GameRewardsView = view);

        // 60 XP and 120 coins: 250 + 60 = 310 is level 2, and the next level starts at 600, so the
        // bar reads 2 → 3 with 310/600.
        player.Network.ShowGameReward(60, 120);

        Assert.Equal("+ 60", view.Get<TMP_Text>("_xpReward").text);
        Assert.Equal("+ 120", view.Get<TMP_Text>("_coinsReward").text);
        var bar = view.Get<LevelBar>("_levelBar");
        Assert.Equal("2", bar.Get<TMP_Text>("_from").text);
        Assert.Equal("3", bar.Get<TMP_Text>("_to").text);
        Assert.Equal("310/600", bar.Get<TMP_Text>("_progress").text);
        // The XP particle effect plays along with the reward.
        Assert.True(view.Get<ParticleSystem>("_xp").isPlaying);
    }
}
