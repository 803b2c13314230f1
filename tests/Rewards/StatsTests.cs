/*
 * Checks how one match's stats reach the player's lifetime record. The local player's KDO vector
 * and score are added to the Xsolla attributes, and the match kills are submitted to a
 * leaderboard. This happens only in public rooms that were never private, and only for accounts
 * that aren't anonymous. StatsBoard then shows the stored totals together with derived ratios.
 * Each save test resets the backend, signs in with starting attributes, and builds a host whose
 * local player had 3 kills, 1 death, 2 objectives and a score of 50.
 */
using System.Collections.Generic;
using TMPro;
using Unity.Services.Leaderboards;
using UnityEngine;
using UnityEngine.UI;
using Xsolla.Core;
using Xunit;
using static RewardsScene;

public class StatsTests : EngineTest
{
    private static Player LocalPlayer()
    {
        Host();
        var player = Player(0, "id");
        player.Network.NetworkKDO.Value = new Vector3Int(3, 1, 2);
        player.Network.NetworkScore.Value = 50;
        return player;
    }

    /// <summary>
    /// Returns null when the attribute was never written; the exclusion test uses this to show that
    /// Matches wasn't created.
    /// </summary>
    private static string Attribute(Auth auth, string key) => XsollaBackend.TryGetAttribute(auth.UserInfo.id, key, out string v) ? v : null;

    [Fact]
    public void MatchEndAddsTheMatchStatsToTheLifetimeAttributesAndTheKillsLeaderboard()
    {
        XsollaBackend.Reset();
        var auth = SignIn("player", ("Kills", "10"), ("Deaths", "4"), ("Matches", "2"));
        // The room is public and was never private, so saving is allowed.
        JoinedRoom(isPublic: true);
        Leaderboards(new LeaderboardInfo { Id = "Top_Kills", MinMax = new Vector2(0, 1000) });
        var player = LocalPlayer();

        player.Network.InitStatsSaver();
        player.Network.SaveStats();
        EngineHost.Step();

        // Each lifetime total is the old value plus the match value: kills 10 + 3, deaths 4 + 1,
        // objectives 0 + 2, score 0 + 50, matches 2 + 1.
        Assert.Equal("13", Attribute(auth, "Kills"));
        Assert.Equal("5", Attribute(auth, "Deaths"));
        Assert.Equal("2", Attribute(auth, "Objectives"));
        Assert.Equal("50", Attribute(auth, "Score"));
        Assert.Equal("3", Attribute(auth, "Matches"));
        var top = LeaderboardsService.Instance.GetScoresAsync("Top_Kills").Result.Results;
        // The leaderboard gets the match's 3 kills, not the lifetime 13, with the user ID in the
        // entry's metadata.
        Assert.Equal(3, Assert.Single(top).Score);
        Assert.Contains(auth.UserInfo.id, top[0].Metadata);
    }

    [Theory]
    [InlineData(false, false, false)]
    [InlineData(true, true, false)]
    [InlineData(true, false, true)]
    public void StatsAreNotSavedInPrivateOrCustomRoomsOrForAnonymousPlayers(bool isPublic, bool wasPrivate, bool anonymous)
    {
        XsollaBackend.Reset();
        var auth = SignIn("player", ("Kills", "10"));
        auth.UserInfo.is_anonymous = anonymous;
        JoinedRoom(isPublic, wasPrivate);
        var player = LocalPlayer();

        player.Network.InitStatsSaver();
        player.Network.SaveStats();

        // Kills still at 10 and no Matches attribute together show that nothing was saved.
        Assert.Equal("10", Attribute(auth, "Kills"));
        Assert.Null(Attribute(auth, "Matches"));
    }

    [Fact]
    public void ProfileBoardShowsLifetimeStatsWithKillsPerDeathAndPerMatch()
    {
        XsollaBackend.Reset();
        SignIn("player", ("Kills", "10"), ("Deaths", "4"), ("Objectives", "1"), ("Score", "700"), ("Matches", "2"),
            ("Rating", "10"), ("S1_XP", "300"));
        // Ratings run from 0 to 100 with one rank up to 100, so the stored 10 shows as Rookie.
        var rating = SO<RatingInfo>(("_minRating", 0f), ("_maxRating", 100f),
            ("_ranks", new List<RatingInfo.Rank> { new RatingInfo.Rank { Name = "Rookie", RatingTo = 100 } }));
        // Season S1 reads the S1_XP attribute, and with 300 XP and a step of 100 the board is
        // expected to show level 2.
        var levels = SO<LevelsInfo>(("_diff", 100), ("_maxLevel", 10), ("_season", "S1"));
        var texts = new Dictionary<string, TMP_Text>();
        StatsBoard board = null;
        EngineHost.Build(() =>
        {
            var go = new GameObject("Board");
            var bar = go.AddComponent<LevelBar>().Set("_levelsInfo", levels).Set("_bar", go.AddComponent<Image>());
            foreach (var field in new[] { "_from", "_to", "_progress" }) bar.Set(field, Child(go, field).AddComponent<TextMeshProUGUI>());
            board = go.AddComponent<StatsBoard>().Set("_ratingInfo", rating).Set("_levelsInfo", levels).Set("_levelBar", bar).Set("_symbol", "$");
            foreach (var field in new[] { "_nickname", "_id", "_kills", "_deaths", "_objectives", "_score", "_matches", "_kd", "_km", "_rank", "_level" })
            {
                texts[field] = Child(go, field).AddComponent<TextMeshProUGUI>();
                // Each text starts as the board's symbol, so any value shown proves the field was
                // filled in.
                texts[field].text = "$";
                board.Set(field, texts[field]);
            }
        });

        EngineHost.Run(1.1f);

        Assert.Equal("player", texts["_nickname"].text);
        Assert.Equal("10", texts["_kills"].text);
        Assert.Equal("4", texts["_deaths"].text);
        Assert.Equal("1", texts["_objectives"].text);
        Assert.Equal("700", texts["_score"].text);
        Assert.Equal("2", texts["_matches"].text);
        // kd = 10 kills / 4 deaths = 2.5; km = 10 kills / 2 matches, shown with one decimal as
        // 5.0.
        Assert.Equal("2.5", texts["_kd"].text);
        Assert.Equal("5.0", texts["_km"].text);
        Assert.Equal("Rookie", texts["_rank"].text);
        Assert.Equal("2", texts["_level"].text);
    }
}
