/*
 * Tests paintball pods: the server issuing them into free belt sockets, pouring fill balls when
 * held upside down with the lid open, and removing unused pods. It also covers putting a pod in
 * the belt when its init arrives before spawn, belt sockets and capacity, and the pack toggle that
 * sets capacity and movement speed. OfflinePlayer and OfflinePod build their object without a
 * network and step one frame so it is set up before use. The networked tests start a server from a
 * player prefab and join one client.
 */
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.XR.Interaction.Toolkit;
using Xunit;

public class PodTests : EngineTest
{
    static Player OfflinePlayer()
    {
        Player player = null;
        EngineHost.Build(() => player = EquipmentScene.Player(new GameObject("Player")));
        EngineHost.Step();
        return player;
    }

    /// <summary>
    /// Capacity is the number of balls the pod holds; 0 gives an empty pod.
    /// </summary>
    static Paintball_Pod OfflinePod(int capacity = 100)
    {
        Paintball_Pod pod = null;
        EngineHost.Build(() => pod = EquipmentScene.Pod(new GameObject("Pod"), capacity));
        EngineHost.Step();
        return pod;
    }

    static Paintball_Pod[] Pods() => Object.FindObjectsOfType<Paintball_Pod>();

    [Fact]
    public void ServerIssuesPodsIntoTheFreeBeltSocketsUpToCapacity()
    {
        var prefab = EngineHost.CreatePrefab("Player");
        // Three belt sockets with a capacity of two: the server fills sockets 0 and 1 and leaves
        // the third empty.
        var data = EquipmentScene.Player(prefab, sockets: 3, capacity: 2).Data;
        data.markerTemplate = EquipmentScene.Marker(EngineHost.CreatePrefab("Marker"), EquipmentScene.Stats());
        data.podTemplate = EquipmentScene.Pod(EngineHost.CreatePrefab("Pod"));
        var (_, transport, _) = EquipmentScene.Server(prefab);
        var player = EquipmentScene.Join(transport);

        player.Network.SpawnPodsServerRpc();
        EngineHost.Run(1.5f);

        var pods = Pods();
        Assert.Equal(2, pods.Length);
        var sockets = player.Data.PodBelt.PodSockets;
        Assert.Equal(new[] { sockets[0].transform.position, sockets[1].transform.position }, pods.Select(p => p.transform.position).ToArray());
        Assert.All(pods, p => Assert.True(p.NetworkObject.IsSpawned && p.OwnerClientId == player.OwnerClientId));

        // The client reports one pod in its belt: only the one free socket within capacity gets a pod.
        foreach (var pod in pods) Object.Destroy(pod.gameObject);
        // The old pods destroyed just above go at the end of the frame, before new ones are
        // counted. The reported count decides how many go out: with one active, the capacity of
        // two allows one more, placed in socket 1.
        player.Network.NetworkPodsActive.Value = 1;
        player.Network.SpawnPodsServerRpc();
        EngineHost.Run(1.5f);
        Assert.Equal(sockets[1].transform.position, Assert.Single(Pods()).transform.position);

        // With more than two pods active nothing is issued.
        Object.Destroy(Pods()[0].gameObject);
        player.Network.NetworkPodsActive.Value = 3;
        player.Network.SpawnPodsServerRpc();
        EngineHost.Run(1.5f);
        Assert.Empty(Pods());
    }

    [Fact]
    public void PodHeldUpsideDownWithTheLidOpenPoursFillBallsThenEmptyPodIsRemoved()
    {
        var pod = OfflinePod(capacity: 100);
        // An open lid alone pours nothing while the pod is upright.
        pod.LidOpen();
        EngineHost.Run(0.5f);
        Assert.Empty(Object.FindObjectsOfType<FillBall>());

        // Turned over, the 100 balls leave as four FillBalls of 25 each, carrying the pod's shell
        // and paint colours, and the pod has no balls left.
        pod.transform.rotation = Quaternion.Euler(180, 0, 0);
        EngineHost.Run(0.5f);

        var balls = Object.FindObjectsOfType<FillBall>();
        Assert.Equal(4, balls.Length);
        Assert.All(balls, b => Assert.Equal(25, b.FillAmount));
        Assert.All(balls, b => Assert.Equal(Color.red, b.ShellSkin.Color));
        Assert.All(balls, b => Assert.Equal(Color.blue, b.PaintSkin.Color));
        Assert.False(pod.HaveBalls);

        // The emptied pod still exists after 9 more seconds and is gone 1.5 s after that, so its
        // removal falls in that window.
        EngineHost.Run(9f);
        Assert.True(pod != null);
        EngineHost.Run(1.5f);
        Assert.True(pod == null);
    }

    [Fact]
    public void UnusedPodsAreRemovedByTheServerOrByTheirOwnerButNotWhileHeld()
    {
        var prefab = EngineHost.CreatePrefab("Player");
        EquipmentScene.Player(prefab);
        var (net, transport, _) = EquipmentScene.Server(prefab);
        var player = EquipmentScene.Join(transport);
        Paintball_Pod Spawn(string name, ulong owner)
        {
            Paintball_Pod pod = null;
            // Pods are spawned with an unused time limit of 3 s and the given owner; owner 0 is
            // the server.
            EngineHost.Build(() => pod = EquipmentScene.Pod(new GameObject(name), maxUnuseTime: 3f));
            pod.NetworkObject.SpawnWithOwnership(owner);
            return pod;
        }

        var left = Spawn("Left", 0);
        // Checks at 2.5 s and 3.5 s bracket the 3 s limit.
        EngineHost.Run(2.5f);
        Assert.True(left != null);
        EngineHost.Run(1f);
        Assert.True(left == null);

        // The owner's client removes its own pod when unused; a pod in its hand stays.
        var own = Spawn("Own", player.OwnerClientId);
        var held = Spawn("Held", player.OwnerClientId);
        // Selection of the held pod is wired to its OnSelectEntered so the pod registers being
        // held.
        held.Interactable.selectEntered.AddListener(_ => held.OnSelectEntered());
        // The owner's side runs as that client's process: the left hand selects the held pod, then
        // both pods pass the 3 s limit and only the unheld one is removed.
        net.ActAsClientProcess(player.OwnerClientId, () =>
        {
            EngineHost.Step();
            held.Interactable.interactionManager.SelectEnter(player.Data.leftHandInteractor, held.Interactable);
            EngineHost.Run(2.5f);
            Assert.True(own != null);
            EngineHost.Run(1f);
            Assert.True(own == null);
            Assert.True(held != null);
        });
    }

    [Fact]
    public void APodNotYetSpawnedWhenItsInitArrivesIsPutInTheBeltOnceItIsThere()
    {
        var prefab = EngineHost.CreatePrefab("Player");
        EquipmentScene.Player(prefab);
        var (net, transport, _) = EquipmentScene.Server(prefab);
        var player = EquipmentScene.Join(transport);
        Paintball_Pod pod = null;
        EngineHost.Build(() => pod = EquipmentScene.Pod(new GameObject("Pod")));
        // As with markers, the reference names the id the manager will assign next, so the init
        // refers to the pod before it is spawned; the call runs on a task with a 5 s limit.
        var reference = new NetworkObjectReference { NetworkObjectId = net.Get<ulong>("_nextObjectId") };
        var init = typeof(NetworkPlayer).GetMethod("InitPodClientRpc", BindingFlags.Instance | BindingFlags.NonPublic);

        net.ActAsClientProcess(player.OwnerClientId, () =>
            Assert.True(Task.Run(() => init.Invoke(player.Network, new object[] { reference, default(ClientRpcParams) })).Wait(5000)));

        pod.NetworkObject.SpawnWithOwnership(player.OwnerClientId);
        // Once the pod is spawned and the client runs briefly, the pending init puts it in the
        // first belt socket.
        net.ActAsClientProcess(player.OwnerClientId, () => EngineHost.Run(0.1f));
        Assert.Equal(player.Data.PodBelt.PodSockets[0].transform.position, pod.transform.position);
    }

    [Fact]
    public void BeltSocketsTakeOnlyPodsWithBallsAndCountThem()
    {
        var player = OfflinePlayer();
        var belt = player.Data.PodBelt;
        var socket = belt.PodSockets[0].SocketInteractor;
        var full = OfflinePod(capacity: 100);
        var empty = OfflinePod(capacity: 0);

        // A pod with balls selected into the socket counts as active, hides its visuals and takes
        // the Interactable layer; leaving the socket drops the count and puts it on the Pod layer.
        socket.interactionManager.SelectEnter(socket, full.Interactable);
        Assert.Equal(1, belt.PodsActive);
        Assert.False(full.Visuals.activeSelf);
        Assert.Equal(LayerMask.NameToLayer("Interactable"), full.gameObject.layer);

        socket.interactionManager.SelectExit(socket, full.Interactable);
        Assert.Equal(0, belt.PodsActive);
        Assert.Equal(LayerMask.NameToLayer("Pod"), full.gameObject.layer);

        // The empty pod is refused: the socket does not keep it selected and the count stays 0.
        socket.interactionManager.SelectEnter(socket, empty.Interactable);
        Assert.Equal(0, belt.PodsActive);
        Assert.False(empty.Interactable.isSelected);
    }

    [Fact]
    public void BeltCapacityStaysWithinItsSockets()
    {
        var belt = OfflinePlayer().Data.PodBelt;
        // The default capacity is 2 with three sockets, so only the first two sockets are active.
        Assert.Equal(2, belt.Capacity);
        Assert.Equal(new[] { true, true, false }, belt.PodSockets.Select(s => s.gameObject.activeSelf).ToArray());

        // Values of 0 and 4 leave the capacity at 2; 1 is taken and turns off every socket past
        // the first.
        belt.UpdateCapacity(0);
        belt.UpdateCapacity(4);
        Assert.Equal(2, belt.Capacity);

        belt.UpdateCapacity(1);
        Assert.Equal(1, belt.Capacity);
        Assert.Equal(new[] { true, false, false }, belt.PodSockets.Select(s => s.gameObject.activeSelf).ToArray());
    }

    [Fact]
    public void PackToggleSetsBeltCapacityAndMobilityAndIsSaved()
    {
        var player = OfflinePlayer();
        // A base speed of 2 makes the multipliers visible: each toggle applies its multiplier to
        // 2, not to the previous result, so big gives 1.6 and small 2.4 rather than 1.92.
        player.Mover.Set("defaultLocomotionSpeed", 2f);
        PlayerPerks perks = null;
        Toggle small = null, big = null;
        EngineHost.Build(() =>
        {
            var go = new GameObject("Perks");
            var group = go.AddComponent<ToggleGroup>();
            small = new GameObject("Small").AddComponent<Toggle>();
            big = new GameObject("Big").AddComponent<Toggle>();
            small.group = big.group = group;
            perks = go.AddComponent<PlayerPerks>().Set("_toggles", new System.Collections.Generic.List<PlayerPerks.PackToggle>
            {
                new PlayerPerks.PackToggle { Toggle = small, PackCapacity = 1, SpeedMultiplier = 1.2f },
                new PlayerPerks.PackToggle { Toggle = big, PackCapacity = 3, SpeedMultiplier = 0.8f },
            });
        });
        // A saved pack of 3 makes Init switch on the toggle with PackCapacity 3.
        DataSerializer.Save(GeneralSettings.PodPack, 3);

        perks.Init();
        Assert.True(big.isOn);
        Assert.Equal(3, player.Data.PodBelt.Capacity);
        Assert.Equal(1.6f, player.Mover.Get<float>("storedLocomotionSpeed"), 3);

        // Turning small on switches big off through the shared ToggleGroup and applies capacity 1.
        small.isOn = true;
        Assert.False(big.isOn);
        Assert.Equal(1, player.Data.PodBelt.Capacity);
        Assert.Equal(2.4f, player.Mover.Get<float>("storedLocomotionSpeed"), 3);

        // Destroying the perks object and stepping a frame saves the current pack, 1, under
        // GeneralSettings.PodPack.
        Object.Destroy(perks.gameObject);
        EngineHost.Step();
        Assert.True(DataSerializer.TryLoadValue(GeneralSettings.PodPack, out int saved));
        Assert.Equal(1, saved);
    }
}
