/*
 * Tests that a NetworkInteractable passes to the client that grabs it and that other clients
 * cannot grab it while it is held. Once released and idle for its 2 s _shareAfterUnuseTime, it
 * goes back to the server, client 0. The test body runs inside the holder's client process.
 */
using Unity.Netcode;
using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit;
using Xunit;

public class SharedGrabbableTests : EngineTest
{
    [Fact]
    public void AGrabbedSharedObjectReturnsToTheServerAfterItsIdleTime()
    {
        var prefab = EngineHost.CreatePrefab("Player");
        EquipmentScene.Player(prefab);
        var (net, transport, _) = EquipmentScene.Server(prefab);
        var player = EquipmentScene.Join(transport);
        var other = EquipmentScene.Join(transport);
        NetworkInteractable shared = null;
        XRGrabInteractable grab = null;
        Rigidbody rb = null;
        EngineHost.Build(() =>
        {
            var go = new GameObject("Ball");
            var no = go.AddComponent<NetworkObject>();
            rb = go.AddComponent<Rigidbody>();
            grab = go.AddComponent<XRGrabInteractable>();
            shared = go.AddComponent<NetworkInteractable>().Set("_networkObject", no).Set("_interactable", grab).Set("_rb", rb)
                .Set("_shareAfterUnuseTime", 2f);
        });
        shared.NetworkObject.Spawn();
        var hand = player.Data.rightHandInteractor;
        // Grab requests reach the network only through this listener, which the test wires by
        // hand.
        hand.selectEntered.AddListener(player.Network.OnSelectGrabbable);
        var id = player.OwnerClientId;

        net.ActAsClientProcess(id, () =>
        {
            EngineHost.Step();
            grab.interactionManager.SelectEnter(hand, grab);
            Assert.Equal(id, shared.OwnerClientId);

            // Held for 3 s, beyond the 2 s idle time, it stays with the holder; the idle timer
            // does not start while it is held.
            EngineHost.Run(3f);
            Assert.Equal(id, shared.OwnerClientId);
            Assert.False(shared.InteractableForOthers.Value);

            // Another client may not grab it while it is held.
            net.ActAsClientProcess(other.OwnerClientId, () => EngineHost.Step());
            Assert.False(grab.enabled);
            EngineHost.Step();
            Assert.True(grab.enabled);

            // On release physics resumes; at 1.5 s the holder still owns it, by 2.5 s it is the
            // server's again and kinematic.
            grab.interactionManager.SelectExit(hand, grab);
            Assert.False(rb.isKinematic);
            EngineHost.Run(1.5f);
            Assert.Equal(id, shared.OwnerClientId);
            EngineHost.Run(1f);
            Assert.Equal(0ul, shared.OwnerClientId);
            Assert.True(rb.isKinematic);
        });
    }
}
