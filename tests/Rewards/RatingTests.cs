/*
 * Exercises the rating flow from end to end. A Rating component is added to a server scene from
 * RewardsScene. It loads each team member's "Rating" attribute from the Xsolla test backend,
 * applies kills minus deaths times the k-factor when the round ends, and saves the result. On the
 * client side, recent matches go into numbered PlayerPrefs slots, and RankView reads them back.
 * Each rating test resets the backend first, so attributes left by an earlier test can't change
 * its expectations.
 */
using System.Collections.Generic;
using UnityEngine;
using MasterServerToolkit.Extensions;
using TMPro;
using UnityEngine.UI;
using Xsolla.Core;
using Xunit;
using static RewardsScene;

public class RatingTests : EngineTest
{
    /// <summary>
    /// These shared settings give every worked number below: each kill or death moves the rating by
    /// 16 points, and ratings are kept within 1000..3000.
    /// </summary>
    private static RatingInfo Info() => SO<RatingInfo>(("_kFactor", 16f), ("_minRating", 1000f), ("_maxRating", 3000f));

    [Fact]
    public void RankedRoundEndAddsKillsMinusDeathsTimesKFactorToTheLoadedRatingAndSavesIt()
    {
        XsollaBackend.Reset();
        // The three accounts cover three load cases: a is in range at 1200, b has no rating
        // attribute, and c is above the maximum at 3500.
        var a = XsollaBackend.Register("a", "p");
        var b = XsollaBackend.Register("b", "p");
        var c = XsollaBackend.Register("c", "p");
        XsollaBackend.SetAttribute(a.Id, "Rating", "1200");
        XsollaBackend.SetAttribute(c.Id, "Rating", "3500");
        Rating rating = null;
        // Rating is added through the scene's extra hook, and the captured variable lets the test
        // call OnRoundEnded directly later.
        var game = Server(Mode(ranked: true, states: SO<WaitingForPlayers>()), Room(),
            extra: (go, g) => rating = go.AddComponent<Rating>().Set("_game", g).Set("_info", Info()));
        // Players are added to the teams, so the test first waits up to three seconds of engine
        // time for TeamA to exist.
        Assert.True(EngineHost.RunUntil(() => game.GameMode.TeamA != null, 3f));

        var pa = Player(1, a.Id);
        var pb = Player(2, b.Id);
        var pc = Player(3, c.Id);
        // ghost has an ID the backend doesn't know, so its rating can't load; anonymous reuses a's
        // ID but carries the anonymous flag.
        var ghost = Player(4, "no-such-user");
        var anonymous = Player(5, a.Id);
        anonymous.Network.NetworkAnonymous.Value = true;
        game.GameMode.TeamA.Add(pa);
        foreach (var p in new[] { pb, pc, ghost, anonymous }) game.GameMode.TeamB.Add(p);
        EngineHost.Run(0.1f);

        // b and c each die to a, so a ends with two kills and no deaths, and b and c each end with
        // one death.
        pb.Network.Kill(pb.Network, pa.Network);
        pc.Network.Kill(pc.Network, pa.Network);
        rating.OnRoundEnded();

        Assert.True(XsollaBackend.TryGetAttribute(a.Id, "Rating", out string saved));
        // For a: 1200 + (2 kills - 0 deaths) x 16 = 1232, saved as an integer string.
        Assert.Equal("1232", saved);
        // b had no rating: it starts at the minimum and its loss is clamped there, so nothing changes
        Assert.False(XsollaBackend.TryGetAttribute(b.Id, "Rating", out _));
        // c's rating above the maximum was clamped when loaded
        Assert.True(XsollaBackend.TryGetAttribute(c.Id, "Rating", out saved));
        // For c: the loaded 3500 becomes 3000, then one death gives 3000 - 16 = 2984.
        Assert.Equal("2984", saved);
        // the player whose rating couldn't be loaded and the anonymous one are left out
        var players = rating.Get<List<Rating.PlayerRatingInfo>>("_players");
        // The list order follows the team additions: TeamA's pa first, then TeamB's pb and pc.
        Assert.Equal(new[] { pa, pb, pc }, players.ConvertAll(p => p.Player).ToArray());
    }

    [Fact]
    public void UnrankedModesLeaveTheRatingAlone()
    {
        XsollaBackend.Reset();
        var a = XsollaBackend.Register("a", "p");
        // Because a has a stored rating, an unchanged 1200 shows that the unranked mode skipped
        // the update, not that data was missing.
        XsollaBackend.SetAttribute(a.Id, "Rating", "1200");
        Rating rating = null;
        var game = Server(Mode(ranked: false, states: SO<WaitingForPlayers>()), Room(),
            extra: (go, g) => rating = go.AddComponent<Rating>().Set("_game", g).Set("_info", Info()));
        Assert.True(EngineHost.RunUntil(() => game.GameMode.TeamA != null, 3f));
        var pa = Player(1, a.Id);
        // pb has no Xsolla ID, so its network ID becomes an empty string.
        var pb = Player(2, null);
        game.GameMode.TeamA.Add(pa);
        game.GameMode.TeamB.Add(pb);

        pb.Network.Kill(pb.Network, pa.Network);
        rating.OnRoundEnded();

        Assert.True(XsollaBackend.TryGetAttribute(a.Id, "Rating", out string kept));
        Assert.Equal("1200", kept);
        // Nothing is loaded into _players in an unranked mode, not even a, whose rating exists.
        Assert.Empty(rating.Get<List<Rating.PlayerRatingInfo>>("_players"));
    }

    [Fact]
    public void ClientKeepsTheLastMatchesNewestFirstOnceTheRingIsFull()
    {
        Host();
        // With three slots, the third save below is the first one to find every slot taken.
        var info = Info().Set("_recentMatchesToSave", 3);
        var player = Player(0, "id", d => d.RatingInfo = info);
        // Kills, deaths and objectives of 3, 1 and 2 form the "3|1|2" part of each entry; the diff
        // follows the semicolon.
        player.Network.NetworkKDO.Value = new Vector3Int(3, 1, 2);

        // While free slots remain, each save fills the next one: 16 goes to slot 1 and -8 to slot
        // 2.
        player.Network.SaveLastMatchInfo(16f);
        Assert.Equal("3|1|2;16", PlayerPrefs.GetString("Last Match Info 1"));
        player.Network.SaveLastMatchInfo(-8f);
        Assert.Equal("3|1|2;-8", PlayerPrefs.GetString("Last Match Info 2"));
        // Writing slot 3 by hand fills the ring without a third save, so the next save has to
        // shift entries.
        PlayerPrefs.SetString("Last Match Info 3", "0|0|0;1");

        // With all three slots taken, the save moves slot 1 to 2 and slot 2 to 3, drops the
        // hand-written slot 3 entry, and writes the newest entry into slot 1.
        player.Network.SaveLastMatchInfo(32f);

        Assert.Equal("3|1|2;32", PlayerPrefs.GetString("Last Match Info 1"));
        Assert.Equal("3|1|2;16", PlayerPrefs.GetString("Last Match Info 2"));
        Assert.Equal("3|1|2;-8", PlayerPrefs.GetString("Last Match Info 3"));
    }

    // When the winner is set, the rating diff reaches the rated player's own client, which stores the match.
    [Fact]
    public void GameWinnerSendsTheRatingDiffToThePlayersClient()
    {
        XsollaBackend.Reset();
        var a = XsollaBackend.Register("a", "p");
        XsollaBackend.SetAttribute(a.Id, "Rating", "1200");
        Rating rating = null;
        var end = SO<EndOfGame>();
        // The mode is ranked without end rewards, and EndOfGame is the state the round moves to
        // below.
        var game = Server(Mode(true, false, SO<WaitingForPlayers>(), end), Room(),
            extra: (go, g) => rating = go.AddComponent<Rating>().Set("_game", g).Set("_info", Info()));
        Assert.True(EngineHost.RunUntil(() => game.GameMode.TeamA != null, 3f));
        var net = Unity.Netcode.NetworkManager.Singleton;
        // The remote client connection gives pa a real owning client; pb (ID 9) has no connection
        // and no Xsolla ID.
        var id = net.GetComponent<Unity.Netcode.Transports.UTP.UnityTransport>().ConnectRemoteClient();
        // The client needs its own ring size so that the diff it receives can be stored in slot 1.
        var pa = Player(id, a.Id, d => d.RatingInfo = Info().Set("_recentMatchesToSave", 3));
        var pb = Player(9, null);
        game.GameMode.TeamA.Add(pa);
        game.GameMode.TeamB.Add(pb);
        EngineHost.Run(0.1f);
        pa.Network.OtherPlayerKilled(pb.Network.NetworkObject); // the kill as the server counts it for the killer
        // KDO is set directly to (1, 0, 2), so the stored entry's counts are known whatever the
        // kill call did to them.
        pa.Network.NetworkKDO.Value = new Vector3Int(1, 0, 2);
        // a's diff is computed here: one kill, no deaths, so 1 x 16 = 16.
        rating.OnRoundEnded();

        // The transition to EndOfGame is made while acting as a's client, and the diff of 16 and
        // the KDO are expected to land in slot 1.
        net.ActAsClient(id, () => game.GameMode.MakeTransitionTo(game.GameMode.State, end));

        Assert.Equal("1|0|2;16", PlayerPrefs.GetString("Last Match Info 1"));
    }

    /// <summary>
    /// Three rank bands cover 1..3000, and only Silver carries a color; the groups split coarser,
    /// at 1500 and 3000, so a rating can be Silver yet in the High group.
    /// </summary>
    private static RatingInfo Ranked() => Info().Set("_recentMatchesToSave", 2)
        .Set("_ranks", new List<RatingInfo.Rank>
        {
            new RatingInfo.Rank { Name = "Bronze", RatingFrom = 1, RatingTo = 1000 },
            new RatingInfo.Rank { Name = "Silver", RatingFrom = 1001, RatingTo = 2000, Color = Color.gray },
            new RatingInfo.Rank { Name = "Gold", RatingFrom = 2001, RatingTo = 3000 },
        })
        .Set("_groups", new List<RatingInfo.RankGroup>
        {
            new RatingInfo.RankGroup { Name = "Low", MaxRating = 1500 },
            new RatingInfo.RankGroup { Name = "High", MaxRating = 3000 },
        });

    /// <summary>
    /// Builds a RankView with every text, image and container field wired. In the template text, @,
    /// #, * and _ mark where kills, deaths, objectives and the diff go in each match row.
    /// </summary>
    private static RankView View(RatingInfo info)
    {
        RankView view = null;
        EngineHost.Build(() =>
        {
            var go = new GameObject("RankView");
            var template = Child(go, "Template").AddComponent<TextMeshProUGUI>();
            template.text = "@/#/* _";
            view = go.AddComponent<RankView>().Set("_info", info).Set("_back", go.AddComponent<Image>())
                .Set("_recentMatchesContainer", Child(go, "Matches").transform).Set("_matchInfoTemplate", template);
            foreach (var field in new[] { "_rankTxt", "_rankGroupTxt", "_ratingTxt", "_idTxt", "_rankFrom", "_rankTo" })
                view.Set(field, Child(go, field).AddComponent<TextMeshProUGUI>());
            view.Set("_progress", Child(go, "Progress").AddComponent<Image>());
        });
        return view;
    }

    [Fact]
    public void LobbyRankViewShowsRankGroupProgressAndRecentMatches()
    {
        XsollaBackend.Reset();
        // 1501 is just above the Low group's 1500 limit and inside Silver's 1001..2000 band.
        SignIn("player", ("Rating", "1501"));
        PlayerPrefs.SetString("Last Match Info 1", "3|1|2;16");
        PlayerPrefs.SetString("Last Match Info 2", "0|2|0;-8");

        var view = View(Ranked());

        Assert.Equal("Silver", view.Get<TMP_Text>("_rankTxt").text);
        Assert.Equal("High", view.Get<TMP_Text>("_rankGroupTxt").text);
        Assert.Equal("1501", view.Get<TMP_Text>("_ratingTxt").text);
        // _rankTo shows the next rank's name, not a number.
        Assert.Equal("Gold", view.Get<TMP_Text>("_rankTo").text);
        Assert.Equal(Color.gray, view.Get<Image>("_back").color);
        // 1501 sits about halfway through Silver's band, so the fill rounds to 0.5 at two decimal
        // places.
        Assert.Equal(0.5f, view.Get<Image>("_progress").fillAmount, 2);
        var matches = view.Get<Transform>("_recentMatchesContainer");
        Assert.Equal(2, matches.childCount);
        // Rows follow slot order, slot 1 first; a positive diff gets a plus sign and green, a
        // negative one red.
        Assert.Equal("3/1/2 " + "+16".ToGreen(), matches.GetChild(0).GetComponent<TMP_Text>().text);
        Assert.Equal("0/2/0 " + "-8".ToRed(), matches.GetChild(1).GetComponent<TMP_Text>().text);
    }

    [Fact]
    public void ResetRankSetsTheMinimumAndPushesIt()
    {
        XsollaBackend.Reset();
        var auth = SignIn("player", ("Rating", "2500"));
        var view = View(Ranked());
        Assert.Equal("Gold", view.Get<TMP_Text>("_rankTxt").text);

        // ResetRank drops the rating to the 1000 minimum, saves it to the backend and redraws, so
        // the rank moves from Gold to Bronze.
        view.ResetRank();

        Assert.True(XsollaBackend.TryGetAttribute(auth.UserInfo.id, "Rating", out string rating));
        Assert.Equal("1000", rating);
        Assert.Equal("Bronze", view.Get<TMP_Text>("_rankTxt").text);
    }
}
