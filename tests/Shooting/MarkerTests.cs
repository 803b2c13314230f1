/*
 * Paintball_Marker is tested in two setups built by ShootingScene. Offline markers are held by a
 * single XR hand; networked markers live in a MatchScene round and are owned by a spawned player.
 * Offline tests cover firing, the loader count, the blockers that stop a shot, ramping, and the
 * muzzle-energy and big-spread rolls of the stats. Network tests read the marker's private
 * NetworkVariables by reflection to check replicated shots, input gating of the owner, the fire
 * rate of a private room, and spread.
 */
using UnityEngine;
using Xunit;

public class MarkerTests : EngineTest
{
    /// <summary>
    /// Builds a marker with the given fire rate and loader capacity and steps once before grabbing
    /// it. It returns the marker and the hand that holds it.
    /// </summary>
    static (Paintball_Marker marker, UnityEngine.XR.Interaction.Toolkit.XRDirectInteractor hand) OfflineMarker(int capacity = 3, float fireRate = 10f)
    {
        var marker = ShootingScene.Marker(ShootingScene.Stats(fireRate, capacity), ShootingScene.PaintballPrefab());
        EngineHost.Step();
        return (marker, ShootingScene.Grab(marker));
    }

    [Fact]
    public void TriggerPullFiresABallAlongTheMuzzleAndSpendsOne()
    {
        var (marker, hand) = OfflineMarker();
        // The loader starts full at its capacity of 3.
        Assert.Equal(3, marker.Loader.CurrentAmount);

        ShootingScene.Pull(marker, hand);

        var ball = Assert.Single(ShootingScene.Balls());
        // The ball starts at the muzzle point (0,1,0) and moves along positive z.
        Assert.Equal(new Vector3(0, 1, 0), ball.transform.position);
        Assert.True(ball.Rigidbody.velocity.z > 0);
        Assert.Equal(2, marker.Loader.CurrentAmount);
    }

    [Fact]
    public void NoShotWhenLoaderEmptyBarrelInWallOrPlugOn()
    {
        var (marker, hand) = OfflineMarker(capacity: 1);
        ShootingScene.Pull(marker, hand);
        // Half a second is well past the 0.1 s between shots at 10 per second, so only the empty
        // loader can stop the next pull.
        EngineHost.Run(0.5f);
        ShootingScene.Pull(marker, hand);
        Assert.Single(ShootingScene.Balls());
        Assert.Equal(0, marker.Loader.CurrentAmount);

        // Refills the loader so the later blockers are tested with balls available.
        marker.Reload();
        var barrel = marker.GetComponentInChildren<Paintball_Barrel>();
        var wall = new GameObject("Wall") { layer = LayerMask.NameToLayer("Bunker") }.AddComponent<BoxCollider>();
        // A Bunker-layer collider staying in the barrel's trigger blocks the shot.
        barrel.gameObject.SendMessage("OnTriggerStay", wall);
        ShootingScene.Pull(marker, hand);
        Assert.Single(ShootingScene.Balls());

        // Leaving the trigger clears the block; the plug then blocks on its own.
        barrel.gameObject.SendMessage("OnTriggerExit", wall);
        marker.ChangePlugState(true);
        ShootingScene.Pull(marker, hand);
        Assert.Single(ShootingScene.Balls());

        marker.ChangePlugState(false);
        ShootingScene.Pull(marker, hand);
        // With no blocker left, the pull adds a second ball.
        Assert.Equal(2, ShootingScene.Balls().Length);
    }

    [Fact]
    public void QuickPullsSwitchToAutomaticFire()
    {
        var (marker, hand) = OfflineMarker(capacity: 200, fireRate: 10f);
        // Turns on ramping mode and sets rampingStage to 1 through reflection.
        marker.Set("_rampingMode", true).Set("rampingStage", 1f);
        for (int i = 0; i < 5; i++)
        {
            ShootingScene.Pull(marker, hand);
            EngineHost.Run(0.1f);
        }
        // Balls spent by five pulls 0.1 s apart.
        int afterPulls = 200 - marker.Loader.CurrentAmount;

        // Pulls a third of a second apart now fire more balls than pulls: the marker ramps at its own rate.
        for (int i = 0; i < 5; i++)
        {
            ShootingScene.Pull(marker, hand);
            EngineHost.Run(0.3f);
        }
        // Five pulls over 1.5 s must spend more than 8 balls beyond the first phase.
        Assert.True(200 - marker.Loader.CurrentAmount > afterPulls + 8);

        // Without pulls the ramp stops.
        EngineHost.Run(1f);
        // After a second without pulls, a further second spends nothing.
        int stopped = marker.Loader.CurrentAmount;
        EngineHost.Run(1f);
        Assert.Equal(stopped, marker.Loader.CurrentAmount);
    }

    [Fact]
    public void MuzzleEnergyAndBigSpreadRolls()
    {
        var stats = ShootingScene.Stats();
        // With a spread of 5, each roll stays within 95 to 105.
        stats.MuzzleEnergySpread = 5;
        for (int i = 0; i < 20; i++)
            Assert.InRange(stats.CalculateMuzzleEnergy(), 95f, 105f);

        // A chance of 100 makes every roll a wicked roll. With the normal spread at 0, the lowest
        // of 20 rolls lies between 50 and 99.
        stats.WickedMuzzleEnergyChance = 100;
        stats.WickedMuzzleEnergySpread = 50;
        stats.MuzzleEnergySpread = 0;
        float lowest = 100;
        for (int i = 0; i < 20; i++)
            lowest = Mathf.Min(lowest, stats.CalculateMuzzleEnergy());
        Assert.InRange(lowest, 50f, 99f);

        // With the default chance no big spread is rolled, and the out value is 0.
        Assert.False(stats.RollForBigSpread(out var none));
        Assert.Equal(0, none);
        stats.BigSpreadChance = 100;
        stats.BigSpreadRange = 10;
        // At a chance of 100 and a range of 10, the roll hits and the spread lies within -10 to
        // 10.
        Assert.True(stats.RollForBigSpread(out var spread));
        Assert.InRange(spread, -10f, 10f);
    }
}

public class NetworkMarkerTests : EngineTest
{
    // The owner's marker in a running match, handed to its player and unplugged as at round start.
    static Player _other;

    /// <summary>
    /// Spawns the red owner and a blue player, stored in _other, and enters the round. It then
    /// builds a networked marker with 200 balls, spawns it, binds it to the owner with Init,
    /// reloads it and removes the plug.
    /// </summary>
    static (Paintball_Marker, UnityEngine.XR.Interaction.Toolkit.XRDirectInteractor, Player) MatchMarker(MatchScene match, float statsFireRate = 10f)
    {
        var player = match.SpawnPlayer(TeamName.Red, Vector3.zero);
        _other = match.SpawnPlayer(TeamName.Blue, new Vector3(10, 0, 0));
        match.EnterRound();
        var marker = ShootingScene.Marker(ShootingScene.Stats(statsFireRate, 200), ShootingScene.PaintballPrefab());
        marker.NetworkObject.Spawn();
        marker.Init(player);
        EngineHost.Step();
        marker.Reload();
        marker.ChangePlugState(false);
        return (marker, ShootingScene.Grab(marker), player);
    }

    [Fact]
    public void ShotIsReplicatedThroughTheMarkersNetworkVariables()
    {
        var match = MatchScene.Start();
        var (marker, hand, _) = MatchMarker(match);

        ShootingScene.Pull(marker, hand);

        var ball = Assert.Single(ShootingScene.Balls());
        // One shot raises the replicated shot count to 1. The replicated barrel position equals
        // the spawn point of the ball, and the energy stays near 100.
        Assert.Equal(1, marker.Get<Unity.Netcode.NetworkVariable<int>>("_networkShootCount").Value);
        Assert.Equal(ball.transform.position, marker.Get<Unity.Netcode.NetworkVariable<Vector3>>("_networkBarrelPosition").Value);
        Assert.Equal(Vector3.forward, marker.Get<Unity.Netcode.NetworkVariable<Vector3>>("_networkBarrelForward").Value);
        Assert.InRange(marker.Get<Unity.Netcode.NetworkVariable<float>>("_networkMuzzleEnergy").Value, 99f, 101f);

        // Another client replays the shot from the replicated values.
        Unity.Netcode.NetworkManager.Singleton.ActAsClientProcess(_other.OwnerClientId, () => EngineHost.Step());
        // The other client's step creates a second ball from the replicated values.
        Assert.Equal(2, ShootingScene.Balls().Length);
        // A further step adds no ball, so the replayed shot is not repeated.
        EngineHost.Step();
        Assert.Equal(2, ShootingScene.Balls().Length);
    }

    [Fact]
    public void NoShotWhileTheOwnersInputIsOff()
    {
        var match = MatchScene.Start();
        var (marker, hand, player) = MatchMarker(match);
        // Neither the frozen player nor turned-off input lets a pull fire.
        player.Freeze();
        ShootingScene.Pull(marker, hand);
        player.UnFreeze();
        player.ChangeInputState(false);
        ShootingScene.Pull(marker, hand);
        Assert.Empty(ShootingScene.Balls());

        // Input turned back on makes the next pull fire.
        player.ChangeInputState(true);
        ShootingScene.Pull(marker, hand);
        Assert.Single(ShootingScene.Balls());
    }

    [Fact]
    public void PrivateRoomFireRateDrivesTheRamp()
    {
        // privateRoom makes the game packet non-public, and the room's FireRate of 2 then
        // overrides the marker's 20.
        var match = MatchScene.Start(privateRoom: true);
        match.Info.FireRate = 2f;
        var (marker, hand, _) = MatchMarker(match, statsFireRate: 20f);
        marker.Set("rampingStage", 1f);
        int Shots() => marker.Get<Unity.Netcode.NetworkVariable<int>>("_networkShootCount").Value;
        for (int i = 0; i < 5; i++)
        {
            ShootingScene.Pull(marker, hand);
            EngineHost.Run(0.1f);
        }
        // Shots before the four pulls 0.25 s apart, which span one second.
        int before = Shots();
        for (int i = 0; i < 4; i++)
        {
            ShootingScene.Pull(marker, hand);
            EngineHost.Run(0.25f);
        }
        // One second of ramping at the room's 2 balls/s, not the marker's 20.
        Assert.InRange(Shots() - before, 1, 3);
    }

    [Fact]
    public void SpreadGrowsWithTheOwnersSpeedAndShrinksWithTheSecondHand()
    {
        var match = MatchScene.Start();
        var (marker, hand, player) = MatchMarker(match);
        // The curve maps 0 to 0 and 1 to 5. With a two-hand multiplier of 0, a second hand removes
        // all spread.
        marker.Stats.SpreadCurve = AnimationCurve.Linear(0, 0, 1, 5);
        marker.Stats.TwoHandsSpreadMultiplier = 0;
        Vector3 Spread() => marker.Get<Unity.Netcode.NetworkVariable<Vector3>>("_networkSpread").Value;

        ShootingScene.Pull(marker, hand);
        // Standing still gives zero spread.
        Assert.Equal(Vector3.zero, Spread());

        // Moving at the mover's full speed gives a nonzero spread.
        player.Data.Rb.velocity = new Vector3(player.Mover.MaxSpeed, 0, 0);
        ShootingScene.Pull(marker, hand);
        Assert.NotEqual(Vector3.zero, Spread());

        var second = marker.transform.Find("SecondHandGrab").GetComponent<UnityEngine.XR.Interaction.Toolkit.XRSimpleInteractable>();
        // Selecting the SecondHandGrab with another interactor applies the multiplier of 0, so the
        // spread returns to zero.
        second.interactionManager.SelectEnter(new GameObject("LeftHand").AddComponent<UnityEngine.XR.Interaction.Toolkit.XRDirectInteractor>(), second);
        ShootingScene.Pull(marker, hand);
        Assert.Equal(Vector3.zero, Spread());
    }
}
