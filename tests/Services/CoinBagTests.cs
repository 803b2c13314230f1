/*
 * Tests CoinBagNetwork on a host-side SocialWorld. Players join with XsollaBackend accounts, a bag
 * is spawned and given an owner, and a hand collider is pushed into the bag's trigger by
 * SendMessage. A valid touch grants 25 coins through the backend, fires OnPickUp and switches off
 * the trigger, and the bag is gone after its 1 s feedback. Touches by the owner, by a dead player
 * or from the wrong layer grant nothing, and the untouched bag disappears only after its 30 s
 * lifetime.
 */
using Unity.Netcode;
using UnityEngine;
using Xsolla.Core;
using Xunit;

// A coin bag that a player's pickup spawner dropped on the game server; another alive player's hand touching it
// gets its SKU reward through XsollaServer.GiveReward and the pickup FX on the clients; an untouched bag goes away.
public class CoinBagTests : EngineTest
{
    private readonly SocialWorld _world;
    private int _pickups;

    public CoinBagTests()
    {
        XsollaBackend.Reset();
        _world = new SocialWorld(host: true);
    }

    // The bag as the pickup prefab holds it, spawned and handed its owner (IBonus.Init) as PickupSpawnerHand does.
    private CoinBagNetwork Bag(ulong ownerId)
    {
        CoinBagNetwork bag = null;
        EngineHost.Build(() =>
        {
            var go = new GameObject("CoinBag");
            go.AddComponent<NetworkObject>();
            var trigger = go.AddComponent<SphereCollider>();
            trigger.isTrigger = true;
            bag = go.AddComponent<CoinBagNetwork>().Set("_layerMask", (LayerMask)LayerMask.GetMask("Hands")).Set("_rewardSKU", "coins")
                .Set("_rewardQuantity", 25).Set("_feedbackDuration", 1f).Set("_destroyAfter", 30f);
            bag.OnPickUp = new UnityEngine.Events.UnityEvent();
            bag.OnPickUp.AddListener(() => _pickups++);
        });
        // The bag is spawned before Init hands it its owner.
        bag.GetComponent<NetworkObject>().Spawn();
        ((IBonus)bag).Init(ownerId);
        // One step lets the bag's spawn and initialisation take effect before any touch.
        EngineHost.Step();
        return bag;
    }

    private Player Player(XsollaAccount account, ulong? clientId = null) => _world.Join(account, clientId);

    private static void Touch(CoinBagNetwork bag, Player player, string layer = "Hands")
    {
        var hand = RewardsScene.Child(player.gameObject, "Hand");
        hand.layer = LayerMask.NameToLayer(layer);
        // Only the hand's layer is changed, so the test can tell the layer filter apart from the
        // owner and alive checks.
        bag.gameObject.SendMessage("OnTriggerEnter", hand.AddComponent<SphereCollider>());
    }

    [Fact]
    public void AnotherAlivePlayerTouchingItGetsTheRewardAndTheBagGoes()
    {
        var alice = XsollaBackend.Register("alice", "pw");
        // The owner joins as client 0, matching the bag's ownerId of 0.
        Player(XsollaBackend.Register("owner", "pw"), 0);
        var player = Player(alice);
        var bag = Bag(ownerId: 0);

        Touch(bag, player);

        Assert.Equal(25, alice.Balances["coins"]);
        Assert.Equal(1, _pickups);
        // After the pickup, the bag's trigger collider is switched off.
        Assert.False(bag.GetComponent<SphereCollider>().enabled);
        // 1.6 s outlasts the 1 s feedback duration. The bag compares equal to null through Unity's
        // equality once it is destroyed.
        EngineHost.Run(1.6f);
        Assert.True(bag == null);
    }

    [Fact]
    public void TheOwnerADeadPlayerOrAnotherLayerGetNothingAndAnIdleBagIsDespawned()
    {
        var owner = XsollaBackend.Register("owner", "pw");
        var bob = XsollaBackend.Register("bob", "pw");
        var ownerPlayer = Player(owner, 0);
        var dead = Player(bob);
        // NetworkHit set to true is what marks this player as dead.
        dead.Network.NetworkHit.Value = true;
        var alive = Player(XsollaBackend.Register("carol", "pw"));
        var bag = Bag(ownerId: 0);

        Touch(bag, ownerPlayer);
        Touch(bag, dead);
        Touch(bag, alive, layer: "Player");

        Assert.Empty(owner.Balances);
        Assert.Empty(bob.Balances);
        Assert.Equal(0, _pickups);
        // At 29 s the bag still exists. After 30.5 s it is gone, which places the 30 s
        // _destroyAfter limit between the two.
        EngineHost.Run(29f);
        Assert.True(bag != null);
        EngineHost.Run(1.5f);
        Assert.True(bag == null);
    }
}
