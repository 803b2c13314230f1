/*
 * Tests the server side of issuing markers. A team locker or a skin change makes the server spawn
 * a marker owned by the player, and a MarkerInit callback is then awaited from that client, with
 * one resend on timeout. A client-side init that arrives before its object is spawned is held
 * until the object exists. ServerWithPlayer prepares the player prefab with marker and pod
 * templates, starts a server, captures logs and joins one client. Ownership requests for
 * grabbables and the snap-back of a marker left too far away are covered too.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Unity.Netcode;
using UnityEngine;
using Xunit;

public class MarkerSpawnTests : EngineTest
{
    ClientServerInteractor _csi;
    GameObject _skinModel;

    /// <summary>
    /// Templates are set on the prefab before the server starts, so the joined player already
    /// carries them; _csi is kept for the callback checks.
    /// </summary>
    Player ServerWithPlayer(AllSkins skins = null)
    {
        var prefab = EngineHost.CreatePrefab("Player");
        var data = EquipmentScene.Player(prefab).Data;
        data.markerTemplate = EquipmentScene.Marker(EngineHost.CreatePrefab("Marker"), EquipmentScene.Stats());
        data.podTemplate = EquipmentScene.Pod(EngineHost.CreatePrefab("Pod"));
        var (_, transport, csi) = EquipmentScene.Server(prefab, skins);
        _csi = csi;
        EquipmentScene.Listen();
        return EquipmentScene.Join(transport);
    }

    static Paintball_Marker[] Markers() => Object.FindObjectsOfType<Paintball_Marker>();

    /// <summary>
    /// Pending RPC callbacks held in the interactor's private _waiting list; an entry appears when
    /// the server issues a marker and goes when the client confirms.
    /// </summary>
    List<CallbackInfo> Waiting => _csi.RpcCallbacks.Get<List<CallbackInfo>>("_waiting");

    [Fact]
    public void LockerSpawnsTheMarkerOwnedByThePlayerAndWaitsForTheClientToConfirm()
    {
        var player = ServerWithPlayer();
        var locker = new GameObject("TeamLocker").AddComponent<TeamLocker>()
            .Set("_lockerAnimator", new GameObject("Door").AddComponent<Animator>()).Set("_markerSpawnPoint", new GameObject("Spawn").transform);
        locker.Get<Transform>("_markerSpawnPoint").position = new Vector3(4, 1, 2);

        // The player's root collider entering the locker trigger stands for the player walking in;
        // 1.5 s lets the server spawn the marker at the locker's spawn point.
        locker.gameObject.SendMessage("OnTriggerEnter", player.Data.rootCollider.GetComponent<Collider>());
        EngineHost.Run(1.5f);

        var marker = Assert.Single(Markers());
        Assert.Same(marker, player.Marker);
        Assert.True(marker.NetworkObject.IsSpawned);
        Assert.Equal(player.OwnerClientId, marker.OwnerClientId);
        Assert.Equal(new Vector3(4, 1, 2), marker.transform.position);
        var waiting = Assert.Single(Waiting);
        Assert.Equal((RpcCallbackType.MarkerInit, player.OwnerClientId), (waiting.Type, waiting.ClientId));

        // The client has initialised its marker and confirms.
        _csi.RpcCallbacks.CallbackServerRpc(player.OwnerClientId, RpcCallbackType.MarkerInit);
        Assert.Empty(Waiting);
        // Running 7 s passes beyond the confirmation timeout; with the callback already confirmed,
        // no "wasn't received" warning may be logged.
        EngineHost.Run(7f);
        Assert.DoesNotContain(EquipmentScene.Logs, l => l.Contains("wasn't received"));

        // A second request while the player has a marker spawns nothing more.
        player.Network.SpawnMarkerServerRpc(Vector3.zero);
        EngineHost.Run(1.5f);
        Assert.Single(Markers());
    }

    [Fact]
    public void AMarkerNotYetSpawnedWhenItsInitArrivesIsTakenOnceItIsThere()
    {
        var player = ServerWithPlayer();
        var net = NetworkManager.Singleton;
        Paintball_Marker marker = null;
        EngineHost.Build(() => marker = EquipmentScene.Marker(new GameObject("Marker"), EquipmentScene.Stats()));
        // The reference uses the object id the network manager will hand out next, so it names the
        // marker before it is spawned.
        var reference = new NetworkObjectReference { NetworkObjectId = net.Get<ulong>("_nextObjectId") };
        var init = typeof(NetworkPlayer).GetMethod("InitMarkerClientRpc", BindingFlags.Instance | BindingFlags.NonPublic);

        // The private client RPC is invoked as the owning client on a task with a 5 s limit, so a
        // call that blocks waiting for the object fails the test instead of hanging it.
        net.ActAsClientProcess(player.OwnerClientId, () =>
            Assert.True(Task.Run(() => init.Invoke(player.Network, new object[] { reference, false })).Wait(5000)));
        Assert.Null(player.Marker);

        // Spawning the marker and stepping one frame as that client lets the held init complete.
        marker.NetworkObject.SpawnWithOwnership(player.OwnerClientId);
        net.ActAsClientProcess(player.OwnerClientId, () => EngineHost.Step());
        Assert.Same(marker, player.Marker);
    }

    [Fact]
    public void WithoutConfirmationTheTimeoutResendsOnce()
    {
        var player = ServerWithPlayer();
        player.Network.SpawnMarkerServerRpc(Vector3.zero);
        EngineHost.Run(1.5f);
        // One callback is pending after the spawn; it is still pending at 6.5 s and gone at 7.5 s,
        // with exactly one resend warning logged.
        Assert.Single(Waiting);

        EngineHost.Run(5f);
        Assert.Single(Waiting);
        EngineHost.Run(1f);
        Assert.Empty(Waiting);
        Assert.Single(EquipmentScene.Logs, l => l.Contains("MarkerInit callback wasn't received! Trying once more"));

        // A late confirmation finds nothing waited for.
        _csi.RpcCallbacks.CallbackServerRpc(player.OwnerClientId, RpcCallbackType.MarkerInit);
        Assert.Contains(EquipmentScene.Logs, l => l.Contains("No callback Player 1:MarkerInit is waited for"));
    }

    [Fact]
    public void TheMarkerComesFromThePlayersMarkerSkin()
    {
        var skins = ScriptableObject.CreateInstance<AllSkins>();
        var model = EngineHost.CreatePrefab("GoldMarker");
        EquipmentScene.Marker(model, EquipmentScene.Stats(50));
        var skin = ScriptableObject.CreateInstance<SkinItem>();
        skin.AssetID = "gold";
        skin.SourceModel = model;
        skins.List.Add(skin);
        var player = ServerWithPlayer(skins);

        // The owner writes its picked skin; the server spawns that marker.
        player.Network.NetworkMarkerSkin.Value = "gold";
        EngineHost.Run(1.5f);

        var marker = Assert.Single(Markers());
        // Instantiating the skin's source model gives the "(Clone)" name, and its stats, built
        // with 50, give the loader capacity.
        Assert.Equal("GoldMarker(Clone)", marker.name);
        Assert.Equal(50, marker.Stats.LoaderCapacity);
        Assert.Equal(player.OwnerClientId, marker.OwnerClientId);
    }

    [Fact]
    public void PlayersTakeOnlyServerOwnedGrabbables()
    {
        var player = ServerWithPlayer();
        // A second client joins through the same transport so there is an owner other than the
        // server.
        var other = EquipmentScene.Join(NetworkManager.Singleton.GetComponent<Unity.Netcode.Transports.UTP.UnityTransport>());
        NetworkObject Grabbable(ulong owner)
        {
            var no = new GameObject("Ball").AddComponent<NetworkObject>();
            no.SpawnWithOwnership(owner);
            return no;
        }
        // Client id 0 is the server's own id in Netcode, so free is server-owned while held
        // belongs to the other player; only the server-owned one may change hands.
        var free = Grabbable(0);
        var held = Grabbable(other.OwnerClientId);

        player.Network.RequestGrabbableOwnershipServerRpc(player.OwnerClientId, free);
        player.Network.RequestGrabbableOwnershipServerRpc(player.OwnerClientId, held);

        Assert.Equal(player.OwnerClientId, free.OwnerClientId);
        Assert.Equal(other.OwnerClientId, held.OwnerClientId);
    }

    [Fact]
    public void AMarkerLeftTooFarAwaySnapsBackToTheSocket()
    {
        Player player = null;
        EngineHost.Build(() =>
        {
            player = EquipmentScene.Player(new GameObject("Player"));
            player.Data.markerTemplate = EquipmentScene.Marker(EngineHost.CreatePrefab("Marker"), EquipmentScene.Stats());
        });
        EngineHost.Step();
        // The player spawns its inventory locally; the marker's distance from its socket decides
        // the snap.
        player.SpawnInventory(true, false);
        var marker = player.Marker;
        var socket = player.Data.MarkerSocket.SocketInteractor.transform.position;

        // At (0,0,4) the marker stays put after a frame; at (0,0,6) it is moved back to the socket
        // position read beforehand, so the limit lies between those two positions.
        marker.transform.position = new Vector3(0, 0, 4);
        EngineHost.Step();
        Assert.Equal(new Vector3(0, 0, 4), marker.transform.position);

        marker.transform.position = new Vector3(0, 0, 6);
        EngineHost.Step();
        Assert.Equal(socket, marker.transform.position);
    }
}
