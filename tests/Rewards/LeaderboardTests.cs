/*
 * Tests the client side of leaderboards. The Leaderboards helper posts a score only with both an
 * Xsolla and a UGS sign-in, for a configured board and within its MinMax bounds, and stores the
 * Xsolla id as entry metadata. A rate-limited post is retried ten seconds later. The Leaderboard
 * view then lists entries top first and shows the time left until the scheduled reset.
 */
using System.Collections.Generic;
using TMPro;
using Unity.Services.Authentication;
using Unity.Services.Leaderboards;
using UnityEngine;
using Xsolla.Core;
using Xunit;
using static RewardsScene;

public class LeaderboardTests : EngineTest
{
    private static LeaderboardInfo TopKills() => new LeaderboardInfo { Id = "Top_Kills", MinMax = new Vector2(0, 1000) };

    /// <summary>
    /// Blocks on the current Top_Kills scores.
    /// </summary>
    private static List<Unity.Services.Leaderboards.Models.LeaderboardEntry> Entries() =>
        LeaderboardsService.Instance.GetScoresAsync("Top_Kills").Result.Results;

    [Fact]
    public void ScoresAddedByPlayersAreShownTopFirstOnTheLeaderboardViewWithItsResetCountdown()
    {
        XsollaBackend.Reset();
        var auth = SignIn("player");
        var board = TopKills();
        board.HasResetSchedule = true;
        var leaderboards = Leaderboards(board);
        LeaderboardsService.Instance.ScheduleReset("Top_Kills", System.DateTime.UtcNow.AddHours(2).AddMinutes(30));
        // 7 and 12 come from two UGS players but the same Xsolla user, whose id ends up in the
        // metadata.
        leaderboards.AddScore("Top_Kills", 7);
        AuthenticationService.Instance.SignOut();
        AuthenticationService.Instance.ClearSessionToken();
        AuthenticationService.Instance.SignInAnonymouslyAsync();
        leaderboards.AddScore("Top_Kills", 12);
        Assert.Contains(auth.UserInfo.id, Entries()[0].Metadata);

        var texts = new List<TMP_Text>();
        TMP_Text timer = null;
        EngineHost.Build(() =>
        {
            var go = new GameObject("Leaderboard");
            for (int i = 0; i < 3; i++) texts.Add(Child(go, "Row" + i).AddComponent<TextMeshProUGUI>());
            go.AddComponent<Leaderboard>().Set("_leaderboardID", "Top_Kills").Set("_text", texts)
                .Set("_timerView", timer = Child(go, "Timer").AddComponent<TextMeshProUGUI>());
        });
        EngineHost.Step();

        // 12 ranks above 7, and the third row has no entry, so it is hidden.
        Assert.Equal("Player - 12", texts[0].text);
        Assert.Equal("Player - 7", texts[1].text);
        Assert.True(texts[1].gameObject.activeSelf);
        Assert.False(texts[2].gameObject.activeSelf);
        // A reset 2 h 30 min ahead shows as 2:29 in hours:minutes, since a little time has passed
        // since it was scheduled.
        Assert.Equal("2:29", timer.text);
    }

    [Fact]
    public void ScoreIsRefusedWithoutBothSignInsOrOutsideTheLeaderboardBounds()
    {
        XsollaBackend.Reset();
        var leaderboards = Leaderboards(TopKills());
        leaderboards.AddScore("Top_Kills", 5); // no Xsolla sign-in
        SignIn("player");
        // Both values lie outside the 0–1000 bounds.
        leaderboards.AddScore("Top_Kills", 1001);
        leaderboards.AddScore("Top_Kills", -1);
        leaderboards.AddScore("Top_Deaths", 5); // unknown leaderboard
        AuthenticationService.Instance.SignOut();
        // Xsolla is still signed in, but UGS is not.
        leaderboards.AddScore("Top_Kills", 5);

        // None of the five attempts left an entry.
        Assert.Empty(Entries());
        Assert.Empty(LeaderboardsService.Instance.GetScoresAsync("Top_Deaths").Result.Results);
    }

    [Fact]
    public void RateLimitedScoreIsRetriedTenSecondsLater()
    {
        XsollaBackend.Reset();
        SignIn("player");
        var leaderboards = Leaderboards(TopKills());
        // The first post is refused as rate-limited.
        LeaderboardsService.Instance.RateLimit(1);

        leaderboards.AddScore("Top_Kills", 9);
        EngineHost.Run(9.5f);
        Assert.Empty(Entries());
        // Just past 10 s, the retry lands exactly once.
        EngineHost.Run(0.6f);

        Assert.Equal(9, Assert.Single(Entries()).Score);
    }
}
