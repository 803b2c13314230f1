/*
 * Tests the marker's loader. Offline, fill balls add ammo only through an open lid or with
 * FastLoader, up to the capacity. Tilting past 100° with the lid open spills every ball. Online,
 * the game mode's InfiniteAmmo decides whether an empty loader can shoot. The server applies a
 * fill ball's skin, and the pod slot perk fills the owner's loader.
 */
using UnityEngine;
using Xunit;

public class LoaderTests : EngineTest
{
    /// <summary>
    /// The marker is built but never spawned on a network. One Step starts it, and its loader
    /// begins at the stats capacity.
    /// </summary>
    static Paintball_Loader OfflineLoader(int capacity = 20)
    {
        Paintball_Marker marker = null;
        EngineHost.Build(() => marker = EquipmentScene.Marker(new GameObject("Marker"), EquipmentScene.Stats(capacity)));
        EngineHost.Step();
        return marker.Loader;
    }

    static FillBall Ball(int amount)
    {
        var ball = Object.Instantiate(EquipmentScene.FillBallPrefab());
        // Each ball carries a red shell skin and a blue paint skin.
        ball.Init(amount, EquipmentScene.Skin(Color.red), EquipmentScene.Skin(Color.blue));
        return ball;
    }

    /// <summary>
    /// Sends the ball's collider to the loader's OnTriggerEnter as the physics trigger would.
    /// </summary>
    static void Enter(Paintball_Loader loader, FillBall ball) => loader.gameObject.SendMessage("OnTriggerEnter", ball.GetComponent<Collider>());

    [Fact]
    public void FillBallAddsItsAmountOnlyThroughAnOpenLidOrAFastLoader()
    {
        var loader = OfflineLoader();
        Assert.Equal(20, loader.CurrentAmount);
        loader.CurrentAmount = 0;

        // With the lid closed, the ball is destroyed after a step and adds nothing.
        var closed = Ball(5);
        Enter(loader, closed);
        EngineHost.Step();
        Assert.Equal(0, loader.CurrentAmount);
        Assert.True(closed == null);

        // The test treats LidState as a toggle: this call opens the lid, and the next one closes
        // it.
        loader.LidState();
        Enter(loader, Ball(5));
        Enter(loader, Ball(5));
        // 0 + 5 + 5 = 10. The count text and the ball model follow the amount.
        Assert.Equal(10, loader.CurrentAmount);
        Assert.Equal("10", loader.ballsCount.text);
        Assert.True(loader.balls.activeSelf);

        loader.LidState();
        loader.FastLoader = true;
        // The lid is closed again, but FastLoader lets the ball through: 10 + 5 = 15.
        Enter(loader, Ball(5));
        Assert.Equal(15, loader.CurrentAmount);

        loader.CurrentAmount = 20;
        Enter(loader, Ball(5));
        // At the capacity of 20, another 5 leaves the amount at 20.
        Assert.Equal(20, loader.CurrentAmount);
    }

    [Fact]
    public void TiltingPastHundredDegreesWithTheLidOpenSpillsEverything()
    {
        var loader = OfflineLoader();
        // 95° with the lid open does not spill.
        loader.transform.rotation = Quaternion.Euler(95, 0, 0);
        loader.LidState();
        EngineHost.Step();
        Assert.Equal(20, loader.CurrentAmount);

        loader.LidState();
        // 150° with the lid closed does not spill either.
        loader.transform.rotation = Quaternion.Euler(150, 0, 0);
        EngineHost.Step();
        Assert.Equal(20, loader.CurrentAmount);

        // Opening the lid at 150° spills every ball: the amount drops to 0, the ball model hides
        // and the loader cannot shoot.
        loader.LidState();
        EngineHost.Step();
        Assert.Equal(0, loader.CurrentAmount);
        Assert.False(loader.balls.activeSelf);
        Assert.False(loader.CanShoot());

        // Fill restores the full capacity of 20.
        loader.Fill();
        Assert.Equal(20, loader.CurrentAmount);
        Assert.True(loader.CanShoot());
    }

    [Fact]
    public void OnlineTheModesInfiniteAmmoLetsAnEmptyLoaderShoot()
    {
        var prefab = EngineHost.CreatePrefab("Player");
        EquipmentScene.Player(prefab);
        var (net, transport, _) = EquipmentScene.Server(prefab);
        var player = EquipmentScene.Join(transport);
        // The game mode grants infinite ammo before the marker is spawned for this player.
        player.Network.UpdatePlayerModeInfo(new PlayerGameModeInfo { InfiniteAmmo = true });
        Paintball_Marker marker = null;
        EngineHost.Build(() => marker = EquipmentScene.Marker(new GameObject("Marker"), EquipmentScene.Stats()));
        marker.NetworkObject.SpawnWithOwnership(player.OwnerClientId);

        // The owner's client starts its marker and takes it as its own.
        net.ActAsClientProcess(player.OwnerClientId, () =>
        {
            EngineHost.Step();
            player.InitMarker(marker);
            // The loader is empty, yet the infinite-ammo mode lets it shoot.
            Assert.Equal(0, marker.Loader.CurrentAmount);
            Assert.True(marker.Loader.CanShoot());
        });

        // A default mode info takes infinite ammo away, so the same empty loader can no longer
        // shoot.
        player.Network.UpdatePlayerModeInfo(new PlayerGameModeInfo());
        net.ActAsClientProcess(player.OwnerClientId, () => Assert.False(marker.Loader.CanShoot()));
    }

    [Fact]
    public void OnTheServerAFillBallTakesItsSkinAndIsDestroyed()
    {
        var prefab = EngineHost.CreatePrefab("Player");
        EquipmentScene.Player(prefab);
        var (_, transport, _) = EquipmentScene.Server(prefab);
        var player = EquipmentScene.Join(transport);
        Paintball_Marker marker = null;
        EngineHost.Build(() => marker = EquipmentScene.Marker(new GameObject("Marker"), EquipmentScene.Stats()));
        marker.NetworkObject.SpawnWithOwnership(player.OwnerClientId);

        var ball = Ball(5);
        Enter(marker.Loader, ball);
        EngineHost.Step();
        // The ball's red shell skin becomes the loader's networked shell skin, and the ball is
        // destroyed.
        Assert.Equal(Color.red, marker.Loader.NetworkShellSkin.Color);
        Assert.True(ball == null);
    }

    // The additional pod slot perk fills the owner's loader when its marker from the server is set up there.
    [Theory]
    [InlineData(true, 30)]
    [InlineData(false, 0)]
    public void ThePodSlotPerkFillsTheOwnersLoaderAtTheMarkersCapacity(bool withPerk, int balls)
    {
        var prefab = EngineHost.CreatePrefab("Player");
        // The perk system targets the player built on the prefab. Only the true case adds the
        // AdditionalPodSlotPerk.
        var perks = prefab.AddComponent<PerkSystem>().Set("_target", EquipmentScene.Player(prefab));
        if (withPerk) perks.Set("_activePerks", new System.Collections.Generic.List<Perk> { ScriptableObject.CreateInstance<AdditionalPodSlotPerk>() });
        var (net, transport, _) = EquipmentScene.Server(prefab);
        var player = EquipmentScene.Join(transport);
        Paintball_Marker marker = null;
        EngineHost.Build(() => marker = EquipmentScene.Marker(new GameObject("Marker"), EquipmentScene.Stats(30)));
        marker.NetworkObject.SpawnWithOwnership(player.OwnerClientId);

        // The owner's client starts the marker, then InitMarkerClientRpc sets it up as the player's.
        net.ActAsClientProcess(player.OwnerClientId, () =>
        {
            EngineHost.Step();
            player.InitMarker(marker);
            // With the perk the loader is filled to the marker's capacity of 30. Without it the
            // loader stays at 0.
            Assert.Equal(balls, marker.Loader.CurrentAmount);
        });
    }
}
