/*
 * Runs a private-room match server with one remote client acting as admin. That client's admin
 * panel is built in its own client context and subscribed to the RoomAdminChanged event that the
 * player prefab raises. The role first goes to the admin's player when it spawns. It then moves to
 * a second player through a MakeAdminButton touched by the admin's right hand. After each step the
 * server's mode, the player flag and the panel's controls are checked against one another.
 */
using MasterServerToolkit.MasterServer;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// A3 from the admin's client (the game server runs the admin's client as its own local one): the admin's panel unlocks
// when its player learns it holds the role; the MakeAdminButton on another player hands the role over and the panel locks.
public class AdminHandOverTests : EngineTest
{
    [Fact]
    public void TheAdminHandsTheRoleOverWithTheButtonAndItsPanelLocks()
    {
        Xsolla.Core.XsollaBackend.Reset();
        Mst.Args.Set(Mst.Args.Names.RoomIsPrivate, true);
        var gs = MatchFlow.MatchServer.Elm();
        var changed = MatchFlow.MatchServer.Event("RoomAdminChanged");
        var csi = gs.Info.Template.Get<ClientServerInteractor>("_clientServerInteractorTemplate");
        var prefab = csi.Get<GameObject>("_playerTemplate");
        var data = prefab.GetComponent<PlayerData>();
        // The event and Killstreak are attached to the prefab before Boot, so every spawned player
        // carries them and the panel's receiver hears role changes.
        data.RoomAdminChanged = changed;
        data.Killstreak = prefab.AddComponent<Killstreak>().Set("_data", data);
        gs.Boot();
        var net = NetworkManager.Singleton;
        var adminId = gs.Transport.ConnectRemoteClient();

        // The admin's client: its admin panel in the common room, then its player.
        AdminPanel panel = null;
        GameObject joinSection = null;
        Button goPublic = null;
        // The client objects are built as the admin's client process, so Auth, the skin and layout
        // components and MstUserID belong to that client, not to the server.
        net.ActAsClientProcess(adminId, () => EngineHost.Build(() =>
        {
            var client = new GameObject("Client");
            client.AddComponent<Auth>();
            client.AddComponent<Violations>();
            client.AddComponent<Skins>().Set("_allSkins", ScriptableObject.CreateInstance<AllSkins>());
            client.AddComponent<PlayerLayout>();
            ClientMasterInteractor.Instance.Set("_mstUserId", client.AddComponent<MstUserID>()
                .Set("_masterConnector", ClientMasterInteractor.Instance.Connector).Set("_mstUserIdChanged", MatchFlow.MatchServer.Event("MstUserIdChanged")));
            var go = new GameObject("AdminPanel");
            joinSection = new GameObject("JoinSection");
            goPublic = new GameObject("GoPublic").AddComponent<Button>();
            var picker = new GameObject("LayoutPicker");
            var layouts = picker.AddComponent<LayoutPicker>().Set("_layoutDropdown", picker.AddComponent<TMP_Dropdown>());
            panel = go.AddComponent<AdminPanel>().Set("_joinSection", joinSection).Set("_goPublicButton", goPublic)
                .Set("_settingsContainer", new GameObject("Settings").transform).Set("_layoutPicker", layouts);
            MatchFlow.MatchServer.Receiver(go, changed, panel, nameof(AdminPanel.OnRoomAdminChanged));
        }));
        // Before the admin's player exists, the go-public button is locked.
        Assert.False(goPublic.interactable);
        net.ActAsClient(adminId, () =>
        {
            // The spawn request is sent as the admin's client, and one step lets the server handle
            // it.
            gs.Csi.RequestSpawnServerRpc(adminId, PlayerPrefabType.Player);
            EngineHost.Step();
        });
        var admin = net.ConnectedClients[adminId].PlayerObject.GetComponent<Player>();
        var other = gs.Join();
        // The admin's player, which spawned first, still holds the role after another player
        // joins, and its panel has unlocked.
        Assert.Equal(adminId, gs.Csi.NetworkAdminId.Value);
        Assert.True(goPublic.interactable);
        Assert.True(joinSection.activeSelf);

        // The button on the other player's panel, pressed by the admin's hand.
        MakeAdminButton button = null;
        var hand = admin.Data.rightHandCollider;
        // The hand is moved onto the Hands layer, the only layer the button's mask accepts.
        hand.gameObject.layer = LayerMask.NameToLayer("Hands");
        EngineHost.Build(() =>
        {
            var go = new GameObject("MakeAdminButton");
            // The button sits at the hand's position, so the hand is inside its trigger.
            go.transform.position = hand.transform.position;
            var trigger = go.AddComponent<BoxCollider>();
            trigger.isTrigger = true;
            button = go.AddComponent<MakeAdminButton>().Set("_interactionMask", (LayerMask)LayerMask.GetMask("Hands")).Set("_trigger", trigger)
                .Set("_interactionZone", new Vector2(0.2f, 0.2f)).Set("_timeToInteract", 0.5f).Set("_visuals", new GameObject("Visuals"))
                .Set("_interactionIndicator", go.AddComponent<Image>());
        });
        net.ActAsClient(adminId, () =>
        {
            // A button targeting the admin's own player stays hidden; one targeting another player
            // is shown.
            button.Init(admin, admin);
            Assert.True(button.Hidden);
            button.Init(admin, other);
            Assert.False(button.Hidden);

            button.gameObject.SendMessage("OnTriggerEnter", hand);
            // 0.6 s is longer than the 0.5 s needed to interact, so the press completes.
            EngineHost.Run(0.6f);

            Assert.Equal(other.OwnerClientId, gs.Csi.NetworkAdminId.Value);
            Assert.False(admin.Network.RoomAdmin);
            // UpdateActiveState rereads the role, and the former admin no longer sees the button.
            button.UpdateActiveState();
            Assert.True(button.Hidden);
        });
        // The server's mode and the former admin's panel both reflect the hand-over: the role is
        // held by other and the controls are locked again.
        Assert.Equal(other.OwnerClientId, gs.Mode.RoomAdmin.AdminId);
        Assert.False(goPublic.interactable);
        Assert.False(joinSection.activeSelf);
    }
}
