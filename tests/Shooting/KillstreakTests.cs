using System.Collections.Generic;
using UnityEngine;
using Xunit;

// The server counts streaks; a streak with a global sound is played on the other clients (here: the host's client side).
public class KillstreakTests : EngineTest
{
    /// <summary>
    /// Every entry has GlobalSound on, so only the streak count and GlobalStreak decide whether a
    /// sound plays.
    /// </summary>
    static KillstreakInfo.Info Streak(int streak, bool global, int xp) =>
        new KillstreakInfo.Info { Streak = streak, GlobalStreak = global, XPReward = xp, GlobalSound = true, Clip = ShootingScene.Clip() };

    static (MatchScene, Player red, Player blue, AudioSource audio) Match(int maxStreak, params KillstreakInfo.Info[] streaks)
    {
        var match = MatchScene.Start(hitCount: 1);
        match.Streaks.All = new List<KillstreakInfo.Info>(streaks);
        match.Streaks.MaxStreak = maxStreak;
        var source = new GameObject("KillstreakAudio").AddComponent<AudioSource>();
        source.gameObject.AddComponent<KillstreakAudio>().Set("_info", match.Streaks).Set("_source", source);
        var red = match.SpawnPlayer(TeamName.Red, Vector3.zero);
        var blue = match.SpawnPlayer(TeamName.Blue, new Vector3(10, 0, 0));
        match.EnterRound();
        red.Network.InitClientServerInteractor();
        return (match, red, blue, source);
    }

    // Kills the victim, tells whether a streak sound was played, and lets the victim back in.
    static bool Kill(Player killer, Player victim, AudioSource audio)
    {
        EngineHost.Step();
        MatchScene.Hit(killer, victim, victim.transform.position + Vector3.up);
        Assert.True(victim.Network.Dead);
        // Reviving the victim lets the same pair trade kills again in the next call.
        victim.Network.Revive(victim.OwnerClientId, true, true);
        return audio.isPlaying;
    }

    [Fact]
    public void SecondKillInARowAnnouncesTheStreak()
    {
        // Only streak 2 has an entry, so the first kill stays silent and the second one plays.
        var (_, red, blue, audio) = Match(3, Streak(2, false, 20));
        Assert.False(Kill(red, blue, audio));
        Assert.True(Kill(red, blue, audio));
    }

    [Fact]
    public void RoundEndResetsTheRoundStreakAndDeathResetsTheLifeStreak()
    {
        var (_, red, blue, audio) = Match(5, Streak(2, false, 20), Streak(3, true, 300));
        Assert.False(Kill(red, blue, audio));
        Assert.True(Kill(red, blue, audio));
        red.Data.Killstreak.OnRoundEnd();
        Assert.True(Kill(red, blue, audio));   // life streak 3
        Assert.True(Kill(red, blue, audio));   // round streak 2 again

        // Red's death restarts its count: the next kill is silent again, and streak 2 plays on the
        // kill after it.
        Kill(blue, red, audio);
        Assert.False(Kill(red, blue, audio));
        Assert.True(Kill(red, blue, audio));   // round streak 2
        Assert.True(Kill(red, blue, audio));   // life streak 3 again
    }

    // The server sends the streak to the killer's client, which adds its XP to its score and shows it. The kill runs as the
    // killer's client sees it; a streak-1 entry keeps the result clear of the second KilledSomebody that the killer's
    // ClientRpc raises on the same object when server and client share one process.
    [Fact]
    public void TheKillersClientAddsTheStreakXPToItsScore()
    {
        // A streak-1 entry makes the very first kill pay out its 20 XP.
        var (match, red, blue, audio) = Match(5, Streak(1, false, 20));
        var banner = new GameObject("Streak1");
        banner.SetActive(false);
        red.Data.KillstreakView = new GameObject("KillstreakView").AddComponent<KillstreakView>().Set("_info", match.Streaks)
            .Set("_views", new List<KillstreakView.StreakViewPair> { new KillstreakView.StreakViewPair { Streak = 1, View = banner } });
        EngineHost.Step();
        Unity.Netcode.NetworkManager.Singleton.ActAsClient(red.OwnerClientId, () => blue.Network.Kill(blue.Network, red.Network));

        Assert.True(blue.Network.Dead);
        // The 20 XP goes only to the killer; the victim's score stays at 0.
        Assert.Equal(20, red.Data.Killstreak.TotalScore);
        Assert.Equal(0, blue.Data.Killstreak.TotalScore);
        Assert.True(banner.activeSelf);
        Assert.True(audio.isPlaying);
    }
}
