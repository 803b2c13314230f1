/*
 * Server hit handling is tested through MatchScene. Each hit is sent as the shooter's
 * ProcessHitServerRpc, and its effect is read from the target's replicated hit count and its alive
 * or dead flags. HitTests follows one victim from the first hit to elimination. HitRuleTests
 * covers the hits that are dropped: before the round, on a teammate, at high rtt or ping, at an
 * impact far from the target, inside an invincibility area, and with infinite health. It also
 * covers team-kill kicks and the trade chance of a dead shooter.
 */
using UnityEngine;
using Xunit;

public class HitTests : EngineTest
{
    [Fact]
    public void HitsAreCountedAndTheHitCountEliminates()
    {
        // With a hit count of 2, the second hit eliminates.
        var match = MatchScene.Start(hitCount: 2);
        var red = match.SpawnPlayer(TeamName.Red, new Vector3(0, 0, 0));
        var blue = match.SpawnPlayer(TeamName.Blue, new Vector3(10, 0, 0));
        match.EnterRound();
        NetworkPlayer killed = null, killer = null;
        blue.Network.Killed += p => killed = p;
        red.Network.KilledSomebody += p => killer = p;

        int damage = 0;
        blue.Data.DamageTaken.EventHappened += _ => damage++;
        // The hit is sent while the network manager acts as blue's client, and blue's DamageTaken
        // events are counted in damage.
        void HitBlue() => Unity.Netcode.NetworkManager.Singleton.ActAsClient(blue.OwnerClientId, () => MatchScene.Hit(red, blue, new Vector3(10, 1, 0)));

        HitBlue();
        Assert.Equal(1, blue.Network.NetworkHitCount.Value);
        Assert.True(blue.Network.Alive);
        Assert.Equal(1, damage);
        // BuildPlayer gives 100 stamina and a hit cost of 10, so 100 - 10 = 90.
        Assert.Equal(90f, blue.Data.Stamina.Value);

        HitBlue();
        Assert.Equal(2, blue.Network.NetworkHitCount.Value);
        // The second hit reaches the hit count of 2. Blue is dead for the round with input off,
        // and the Killed and KilledSomebody events name blue as the victim and red as the killer.
        Assert.True(blue.Network.Dead);
        Assert.True(blue.Network.KilledInRound);
        Assert.False(blue.InputActive);
        Assert.Same(blue.Network, killed);
        Assert.Same(red.Network, killer);
    }
}

public class HitRuleTests : EngineTest
{
    static readonly Vector3 BluePos = new Vector3(10, 0, 0);
    /// <summary>
    /// One unit above BluePos; used as the impact point on the blue player.
    /// </summary>
    static readonly Vector3 OnBlue = new Vector3(10, 1, 0);

    [Fact]
    public void HitIsDroppedOutsideTheRoundForTeammatesOnLagImmortalOrFarFromTarget()
    {
        var match = MatchScene.Start(hitCount: 5);
        var red = match.SpawnPlayer(TeamName.Red, Vector3.zero);
        var mate = match.SpawnPlayer(TeamName.Red, new Vector3(-10, 0, 0));
        var blue = match.SpawnPlayer(TeamName.Blue, BluePos);

        // Sent before EnterRound, so it is dropped.
        MatchScene.Hit(red, blue, OnBlue);
        Assert.Equal(0, blue.Network.NetworkHitCount.Value);

        match.EnterRound();
        // In order: a teammate, rtt 300, ping equal to HitSkipPing, and an impact 3 units from
        // blue at x 10. The last exceeds the 2-unit _maxDelta that Start passes to HitProcessor by
        // default.
        MatchScene.Hit(red, mate, new Vector3(-10, 1, 0));
        MatchScene.Hit(red, blue, OnBlue, rtt: 300);
        MatchScene.Hit(red, blue, OnBlue, ping: HitProcessor.HitSkipPing);
        MatchScene.Hit(red, blue, new Vector3(13, 1, 0));
        Assert.Equal(0, mate.Network.NetworkHitCount.Value);
        Assert.Equal(0, blue.Network.NetworkHitCount.Value);

        // Standing in the own start area makes a player immortal.
        var area = new GameObject("BlueStart").AddComponent<StartArea>();
        area.Team = TeamName.Blue;
        var zone = new GameObject("Invincibility").AddComponent<InvincibilityArea>()
            .Set("_area", area).Set("_layerMask", (LayerMask)LayerMask.GetMask("Player"));
        var body = blue.Data.Colliders[0];
        body.gameObject.layer = LayerMask.NameToLayer("Player");
        // Calls the trigger handler directly with blue's body collider. That collider was moved to
        // the Player layer so it matches the zone's layer mask.
        zone.gameObject.SendMessage("OnTriggerEnter", body);
        MatchScene.Hit(red, blue, OnBlue);
        Assert.Equal(0, blue.Network.NetworkHitCount.Value);

        zone.gameObject.SendMessage("OnTriggerExit", body);
        // An rtt of 299 and a ping of HitSkipPing - 1 pass, so these are the highest values that
        // still count.
        MatchScene.Hit(red, blue, OnBlue, rtt: 299, ping: HitProcessor.HitSkipPing - 1);
        Assert.Equal(1, blue.Network.NetworkHitCount.Value);
    }

    [Fact]
    public void FriendlyFireCountsTeamKillsUpToAKick()
    {
        var match = MatchScene.Start(hitCount: 1, friendlyFire: true);
        var red = match.SpawnPlayer(TeamName.Red, Vector3.zero);
        var mate = match.SpawnPlayer(TeamName.Red, BluePos);
        match.SpawnPlayer(TeamName.Blue, new Vector3(50, 0, 0));
        // Lowered from the default 3 that BuildPlayer sets, so a single team kill reaches the
        // threshold.
        red.Data.TeamKillsThreshold = 1;
        NetworkPlayer kicked = null;
        red.Network.PlayerKicked += p => kicked = p;
        match.EnterRound();

        MatchScene.Hit(red, mate, OnBlue);

        Assert.True(mate.Network.KilledInRound);
        Assert.Same(red.Network, kicked);
    }

    [Fact]
    public void DeadShooterOnlyScoresWithTradeChance()
    {
        var match = MatchScene.Start(hitCount: 1);
        var red = match.SpawnPlayer(TeamName.Red, Vector3.zero);
        match.SpawnPlayer(TeamName.Red, new Vector3(-50, 0, 0));
        var blue = match.SpawnPlayer(TeamName.Blue, BluePos);
        match.SpawnPlayer(TeamName.Blue, new Vector3(50, 0, 0));
        match.EnterRound();
        // Blue kills red first, so red shoots back while dead.
        MatchScene.Hit(blue, red, new Vector3(0, 1, 0));
        Assert.True(red.Network.Dead);

        // Start sets _tradeChance to 0, so the dead shooter's hit does not count.
        MatchScene.Hit(red, blue, OnBlue);
        Assert.True(blue.Network.Alive);

        // At 100 the dead shooter's hit counts and eliminates blue, whose hit count is 1.
        match.Info.Set("_tradeChance", 100);
        MatchScene.Hit(red, blue, OnBlue);
        Assert.True(blue.Network.Dead);
    }

    [Fact]
    public void InfiniteHealthKeepsTheHitCountAtZero()
    {
        var match = MatchScene.Start(hitCount: 1);
        var red = match.SpawnPlayer(TeamName.Red, Vector3.zero);
        var blue = match.SpawnPlayer(TeamName.Blue, BluePos);
        match.EnterRound();
        // Set after the round has started; both later hits leave the count at 0.
        match.Info.InfiniteHealth = true;

        MatchScene.Hit(red, blue, OnBlue);
        MatchScene.Hit(red, blue, OnBlue);

        Assert.Equal(0, blue.Network.NetworkHitCount.Value);
        Assert.True(blue.Network.Alive);
    }
}
