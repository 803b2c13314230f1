/*
 * Tests moderator-only pickup spawning from a hand-menu button, and random spawn points. Moderator
 * builds a player prefab whose PickupSpawnerHand offers one coin bag at chance 100, allows one bag
 * at a time and two per day, and is moderator-only. It then starts a server, joins the player, and
 * registers an account in the test backend that can carry the Moderator attribute and sign the
 * player in. Press simulates a finger entering the button's trigger and waits out the button's
 * interaction time. The daily count lives in the backend as an account attribute, read back
 * through XsollaBackend.
 */
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using Xsolla.Core;
using Xunit;

public class PickupTests : EngineTest
{
    /// <summary>
    /// xUnit makes a new instance for every test, so the backend is reset before each one.
    /// </summary>
    public PickupTests() => XsollaBackend.Reset();

    /// <summary>
    /// A networked coin bag prefab; _destroyAfter of 1000 s keeps it from removing itself while the
    /// test runs.
    /// </summary>
    static Pickup Bag(string name, int chance)
    {
        var go = EngineHost.CreatePrefab(name);
        go.AddComponent<NetworkObject>();
        go.AddComponent<CoinBagNetwork>().Set("_destroyAfter", 1000f);
        return new Pickup { NetworkObject = go.GetComponent<NetworkObject>(), Chance = chance };
    }

    static CoinBagNetwork[] Bags() => Object.FindObjectsOfType<CoinBagNetwork>();

    // A joined player whose prefab holds the moderator pickup spawner, and the button of its hand menu.
    static (Player player, SpawnPickupButton button, Collider finger) Moderator(bool moderator = true, bool loggedIn = true)
    {
        var prefab = EngineHost.CreatePrefab("Player");
        var data = EquipmentScene.Player(prefab).Data;
        var hand = new GameObject("PickupSpawner");
        hand.transform.SetParent(prefab.transform);
        // _limitSimultaneous 1 and _limitPerDay 2 are the limits the first test walks through.
        data.PickupSpawner = hand.AddComponent<PickupSpawnerHand>().Set("_pickups", new List<Pickup> { Bag("CoinBag", 100) })
            .Set("_data", data).Set("_limitSimultaneous", 1).Set("_limitPerDay", 2).Set("_modOnly", true);
        // A non-zero hand offset, so the spawn position check cannot pass by chance at the origin.
        data.rightHandController.transform.localPosition = new Vector3(0.3f, 1.2f, 0.4f);
        var (_, transport, _) = EquipmentScene.Server(prefab);
        var player = EquipmentScene.Join(transport);

        var account = XsollaBackend.Register("mod", "pw");
        // These two steps are what NoPickupWithoutModeratorAttributeOrSignIn switches off, one at
        // a time.
        if (moderator) XsollaBackend.SetAttribute(account.Id, "Moderator", "True");
        if (loggedIn) player.Network.NetworkXsollaID.Value = account.Id;

        SpawnPickupButton button = null;
        EngineHost.Build(() =>
        {
            var go = new GameObject("SpawnPickupButton");
            var trigger = go.AddComponent<SphereCollider>();
            trigger.isTrigger = true;
            trigger.radius = 0.2f;
            button = go.AddComponent<SpawnPickupButton>().Set("_interactionMask", (LayerMask)LayerMask.GetMask("Hands"))
                .Set("_trigger", trigger).Set("_timeToInteract", 0.5f).Set("_visuals", new GameObject("Visuals"))
                .Set("_interactionIndicator", new GameObject("Indicator").AddComponent<UnityEngine.UI.Image>()).Set("_singleUse", false);
        });
        // Init is called after Build has finished, so the button's own startup has already run.
        button.Init(player, player, false);
        // The finger is on the Hands layer, which is the only layer in the button's
        // _interactionMask.
        var finger = new GameObject("Finger") { layer = LayerMask.NameToLayer("Hands") }.AddComponent<SphereCollider>();
        return (player, button, finger);
    }

    static void Press(SpawnPickupButton button, Collider finger)
    {
        button.gameObject.SendMessage("OnTriggerEnter", finger);
        // 0.6 s is just longer than the button's 0.5 s _timeToInteract, so every press completes.
        EngineHost.Run(0.6f);
    }

    [Fact]
    public void ModeratorsButtonSpawnsAPickupInTheRightHandWithinTheLimits()
    {
        var (player, button, finger) = Moderator();

        Press(button, finger);
        var bag = Assert.Single(Bags());
        Assert.True(bag.NetworkObject.IsSpawned);
        Assert.Equal(player.Data.rightHandController.transform.position, bag.transform.position);
        Assert.Equal(player.OwnerClientId, bag.Get<ulong>("_ownerId"));
        // The daily count is stored as a string attribute on the signed-in account; one spawn
        // gives "1".
        Assert.True(XsollaBackend.TryGetAttribute(player.Network.XsollaID, "PickupDailySpawnAmount", out var amount));
        Assert.Equal("1", amount);

        // One at a time.
        Press(button, finger);
        // With _limitSimultaneous 1, pressing while a bag exists spawns nothing.
        Assert.Single(Bags());

        Object.Destroy(bag.gameObject);
        // Once the bag is destroyed another spawns, and the count goes from "1" to "2".
        Press(button, finger);
        Assert.Single(Bags());
        XsollaBackend.TryGetAttribute(player.Network.XsollaID, "PickupDailySpawnAmount", out amount);
        Assert.Equal("2", amount);

        // The day's two are used.
        Object.Destroy(Bags()[0].gameObject);
        // With two used and _limitPerDay 2, a press spawns nothing even though no bag exists.
        Press(button, finger);
        Assert.Empty(Bags());
    }

    [Fact]
    public void NoPickupWithoutModeratorAttributeOrSignIn()
    {
        var (_, button, finger) = Moderator(moderator: false);
        Press(button, finger);
        Assert.Empty(Bags());

        // The constructor runs only once per test, so both stores are reset by hand before the
        // second setup.
        EngineHost.Reset();
        XsollaBackend.Reset();
        (_, button, finger) = Moderator(loggedIn: false);
        Press(button, finger);
        Assert.Empty(Bags());
    }

    [Fact]
    public void SpawnPointChoosesByChanceAndReplacesItsPickup()
    {
        // Server is called with no player prefab, since only the spawn point is tested.
        EquipmentScene.Server(null);
        PickupSpawnerPoint point = null;
        EngineHost.Build(() =>
        {
            point = new GameObject("Point").AddComponent<PickupSpawnerPoint>()
                .Set("_pickups", new List<Pickup> { Bag("Never", 0), Bag("Always", 100) });
            point.transform.position = new Vector3(2, 0, 3);
        });

        // Ten rounds, each ending with exactly one bag, show that Spawn replaces the previous
        // pickup instead of adding another.
        for (int i = 0; i < 10; i++)
        {
            point.Spawn();
            EngineHost.Step();
            var bag = Assert.Single(Bags());
            Assert.Equal("Always(Clone)", bag.name);
            Assert.Equal(new Vector3(2, 0, 3), bag.transform.position);
            Assert.True(bag.NetworkObject.IsSpawned);
        }
    }
}
