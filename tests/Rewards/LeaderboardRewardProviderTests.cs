/*
 * Covers the master's season reward pass. Each leaderboard's newest archived version is handed out
 * once and remembered by its version id in PlayerPrefs under the leaderboard id. Leaderboards are
 * checked one after another, about five seconds apart. Archives above a hundred are deleted oldest
 * first, and a rate-limited versions request is retried once after ten seconds. Every test seeds
 * scores and archives before calling Master, so the provider finds them on its first pass.
 */
using System.Collections.Generic;
using System.Linq;
using Unity.Services.Authentication;
using Unity.Services.Core;
using Unity.Services.Leaderboards;
using UnityEngine;
using Xsolla.Core;
using Xunit;
using static RewardsScene;

// The master server's season rewards: after the UGS service-account login, the top 3 of each leaderboard's newest archived version
// get the rank's reward attribute through the UGS REST API (answered by the UGS stand-in).
public class LeaderboardRewardProviderTests : EngineTest
{
    /// <summary>
    /// Rank order, with index 0 as first place; each granted reward shows up as attribute value
    /// "1".
    /// </summary>
    private static readonly List<string> Rewards = new List<string> { "Reward_Gold", "Reward_Silver", "Reward_Bronze" };

    /// <summary>
    /// xUnit builds a new instance per test, so the backend and Unity Services are reset and
    /// reinitialized before each test.
    /// </summary>
    public LeaderboardRewardProviderTests()
    {
        XsollaBackend.Reset();
        UnityServices.Reset();
        UnityServices.InitializeAsync();
    }

    // The master scene: UGSAuthMaster (service account) and the provider listening to its login; started on the next frame.
    private static void Master(params string[] boards) => EngineHost.Build(() =>
    {
        var go = new GameObject("Master");
        var auth = go.AddComponent<UGSAuthMaster>().Set("_projectId", "project").Set("_environmentId", "production")
            .Set("_keyId", "key").Set("_secretKey", "secret");
        // Every board here has bounds 0–1000 and the same three rank rewards.
        go.AddComponent<LeaderboardRewardProvider>().Set("_ugsAuth", auth).Set("_leaderboards", SO<LeaderboardsInfo>(("_leaderboards",
            boards.Select(id => new LeaderboardInfo { Id = id, MinMax = new Vector2(0, 1000), Rewards = Rewards }).ToList())));
    });

    // Players (Xsolla accounts) post scores as the game does, with their Xsolla id as metadata.
    private static List<string> Scores(string board, params double[] scores) => scores.Select(score =>
    {
        // Signing out and clearing the session token before an anonymous sign-in gives each score
        // a fresh UGS player, so four scores become four separate entries.
        var auth = AuthenticationService.Instance;
        auth.SignOut();
        auth.ClearSessionToken();
        auth.SignInAnonymouslyAsync();
        // The username is "p" + score + board, e.g. p99Top_Kills, which later assertions look up
        // with FindByUsername.
        string id = XsollaBackend.Register("p" + score + board, "secret").Id;
        LeaderboardsService.Instance.AddPlayerScoreAsync(board, score, new AddPlayerScoreOptions { Metadata = new PlayerLeaderboards.EntryMetadata(id) });
        return id;
    }).ToList();

    /// <summary>
    /// Null when the attribute was never set.
    /// </summary>
    private static string Reward(string xsollaId, string reward) => XsollaBackend.TryGetAttribute(xsollaId, reward, out var v) ? v : null;

    /// <summary>
    /// Blocks on the versions request and returns the archived count.
    /// </summary>
    private static int Archived(string board) => LeaderboardsService.Instance.GetVersionsAsync(board).Result.TotalArchivedVersions;

    [Fact]
    public void AfterTheServiceLoginTheTopThreeOfEachNewArchivedVersionGetTheirRankRewardOnce()
    {
        var players = Scores("Top_Kills", 5, 40, 20, 30); // ranks: 40, 30, 20, 5
        // Archive returns the version id the provider is expected to remember.
        string version = LeaderboardsService.Instance.Archive("Top_Kills");
        Scores("Top_Kills", 99); // the current season is not rewarded

        Master("Top_Kills");
        EngineHost.Run(1f);

        // 40 (players[1]) is gold, 30 silver and 20 bronze; the 5 comes fourth and gets nothing.
        Assert.Equal("1", Reward(players[1], "Reward_Gold"));
        Assert.Equal("1", Reward(players[3], "Reward_Silver"));
        Assert.Equal("1", Reward(players[2], "Reward_Bronze"));
        Assert.Empty(XsollaBackend.Find(players[0]).Attributes);
        Assert.Equal(version, PlayerPrefs.GetString("Top_Kills"));

        Master("Top_Kills"); // the server logs in again: same version, nothing more
        EngineHost.Run(1f);
        // Still 1: the remembered version is not granted again.
        Assert.Equal("1", Reward(players[1], "Reward_Gold"));

        LeaderboardsService.Instance.Archive("Top_Kills"); // next season: the 99 is first
        Master("Top_Kills");
        EngineHost.Run(1f);
        // players[1] keeps 1, because the new version holds only the 99.
        Assert.Equal("1", Reward(players[1], "Reward_Gold"));
        Assert.Equal("1", Reward(XsollaBackend.FindByUsername("p99Top_Kills").Id, "Reward_Gold"));
    }

    [Fact]
    public void AVersionAlreadyRememberedGrantsNothingWhileTheNextLeaderboardIsCheckedFiveSecondsLater()
    {
        var kills = Scores("Top_Kills", 10);
        // Top_Kills's version is stored beforehand, so the provider treats it as already granted.
        PlayerPrefs.SetString("Top_Kills", LeaderboardsService.Instance.Archive("Top_Kills"));
        var wins = Scores("Top_Wins", 3);
        LeaderboardsService.Instance.Archive("Top_Wins");

        Master("Top_Kills", "Top_Wins");
        // At 4 s the second board has not been checked yet; by 5.5 s it has.
        EngineHost.Run(4f);
        Assert.Null(Reward(wins[0], "Reward_Gold"));
        EngineHost.Run(1.5f);

        Assert.Null(Reward(kills[0], "Reward_Gold"));
        Assert.Equal("1", Reward(wins[0], "Reward_Gold"));
    }

    [Fact]
    public void ArchivedVersionsBeyondAHundredAreDeletedOldestTenSecondsApart()
    {
        // Together with the loop, this makes 102 archived versions.
        var first = LeaderboardsService.Instance.Archive("Top_Kills");
        for (int i = 0; i < 101; i++) LeaderboardsService.Instance.Archive("Top_Kills");

        Master("Top_Kills");
        EngineHost.Run(1f);
        // After 1 s, one version is gone but the first is still listed; the next 10 s remove the
        // first, leaving 100, and the count then stays at 100.
        Assert.Equal(101, Archived("Top_Kills"));
        Assert.Contains(first, LeaderboardsService.Instance.GetVersionsAsync("Top_Kills").Result.Results.Select(v => v.Id));
        EngineHost.Run(10f);

        var left = LeaderboardsService.Instance.GetVersionsAsync("Top_Kills").Result.Results.Select(v => v.Id).ToList();
        Assert.Equal(100, left.Count);
        Assert.DoesNotContain(first, left);
        EngineHost.Run(20f);
        Assert.Equal(100, Archived("Top_Kills"));
    }

    [Fact]
    public void RateLimitedVersionsRequestIsRetriedOnceTenSecondsLater()
    {
        var players = Scores("Top_Kills", 10);
        LeaderboardsService.Instance.Archive("Top_Kills");
        // The first versions request is refused: at 9.5 s nothing is granted, and by 10.5 s the
        // retry has granted gold.
        LeaderboardsService.Instance.RateLimit(1);

        Master("Top_Kills");
        EngineHost.Run(9.5f);
        Assert.Null(Reward(players[0], "Reward_Gold"));
        EngineHost.Run(1f);
        Assert.Equal("1", Reward(players[0], "Reward_Gold"));

        Scores("Top_Kills", 20);
        LeaderboardsService.Instance.Archive("Top_Kills");
        LeaderboardsService.Instance.RateLimit(2); // the retry is refused too: given up
        Master("Top_Kills");
        // 30 s is well past the single retry, and the 20 still gets nothing.
        EngineHost.Run(30f);
        Assert.Null(Reward(XsollaBackend.FindByUsername("p20Top_Kills").Id, "Reward_Gold"));
    }
}
