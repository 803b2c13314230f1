/*
 * Builds the scenes that the rewards, rating and stats tests run against, with each scene's
 * components created and configured inside EngineHost.Build. SO makes settings assets with fields
 * set by name. Server wraps a game server around a registered room, starts it and initializes the
 * Game. Host gives client-side tests a running host. Player spawns a full player rig owned by a
 * given client, and it relies on NetworkManager.Singleton, so a Server or Host has to exist first.
 * JoinedRoom, Leaderboards and SignIn prepare the client services the stats code reads: the room's
 * privacy flags, the leaderboards singleton, and a signed-in Xsolla account with its attributes.
 */
using System;
using MasterServerToolkit.MasterServer;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.SpatialTracking;
using UnityEngine.XR.Interaction.Toolkit;
using Xsolla.Auth;
using Xsolla.Core;

// Scenes for the rewards tests: the game server's start scene after its room is registered, a player prefab, a signed-in client.
internal static class RewardsScene
{
    /// <summary>
    /// Creates the asset, then sets each named field in the given order, so callers can configure
    /// serialized fields without a constructor.
    /// </summary>
    public static T SO<T>(params (string Field, object Value)[] fields) where T : ScriptableObject
    {
        var so = ScriptableObject.CreateInstance<T>();
        foreach (var (field, value) in fields) so.Set(field, value);
        return so;
    }

    /// <summary>
    /// Every mode built here needs four players, and the states list keeps the order the caller
    /// gives.
    /// </summary>
    public static GameModeInfo Mode(bool ranked = false, bool rewards = false, params State[] states) =>
        SO<GameModeInfo>(("_ranked", ranked), ("_gameEndRewards", rewards), ("_requiredPlayers", 4),
            ("_states", new System.Collections.Generic.List<State>(states)));

    // The server scene: NetworkManager, Game, DedicatedServer, ServerRegister; `extra` adds the scene's own listeners
    // (fields set before Awake). The room is registered with `room` options, then the scene loaded calls Game.Init.
    public static Game Server(GameModeInfo info, RoomOptions room, Action<GameObject, Game> extra = null)
    {
        Game game = null;
        GameObject go = null;
        EngineHost.Build(() =>
        {
            go = new GameObject("Server");
            go.AddComponent<NetworkManager>();
            go.AddComponent<UnityTransport>();
            // connectOnStart is turned off, so the connector makes no master connection when it
            // starts.
            go.AddComponent<ClientToMasterConnector>().Set("connectOnStart", false);
            var register = go.AddComponent<ServerRegister>();
            go.AddComponent<RoomAdmin>();
            var server = go.AddComponent<DedicatedServer>();
            game = go.AddComponent<Game>().Set("_serverRegister", register).Set("_dedicatedServer", server)
                .Set("_gameScenes", SO<GameScenes>());
            go.GetComponent<RoomAdmin>().Set("_game", game);
            extra?.Invoke(go, game);
        });
        // The room controller, with ID 1 and the given options, is shared by ServerRegister and
        // DedicatedServer so that both see the same room.
        var controller = new RoomController(1, room, null);
        go.GetComponent<ServerRegister>().Set("_roomController", controller);
        go.GetComponent<DedicatedServer>().InitRoomController(controller);
        // The server starts only after both components hold the room controller, and before the
        // mode is built and Init runs.
        go.GetComponent<NetworkManager>().StartServer();

        // The interactor prefab carries every component its fields point to, all on the same
        // object as its NetworkObject.
        var template = EngineHost.CreatePrefab("Mode");
        template.AddComponent<TeamDistributor>();
        var csi = EngineHost.CreatePrefab("CSI");
        csi.AddComponent<NetworkObject>();
        var interactor = csi.AddComponent<ClientServerInteractor>()
            .Set("_interactorAvailableEvent", SO<GameEvent>()).Set("_interactorInitializedEvent", SO<GameEvent>())
            .Set("_concedeVoting", csi.AddComponent<ConcedeVoting>()).Set("_adminPanelServer", csi.AddComponent<AdminPanelServer>())
            .Set("_mapVotingServer", csi.AddComponent<MapVotingServer>()).Set("_tokenSpawner", csi.AddComponent<TagSpawner>());
        // The template's GameModeRanked is stored on the mode info first, because the next line
        // reads it back through info.Template for the Game.
        info.Set("_template", template.AddComponent<GameModeRanked>().Set("_modeInfo", info).Set("_clientServerInteractorTemplate", interactor));
        game.Set("_modeTemplate", info.Template);
        // Init runs last, once the mode template is in place.
        game.Init();
        return game;
    }

    // A client in a match: the host's NetworkManager; the local player is then spawned for client 0.
    public static NetworkManager Host()
    {
        NetworkManager manager = null;
        EngineHost.Build(() =>
        {
            var go = new GameObject("Network");
            manager = go.AddComponent<NetworkManager>();
            go.AddComponent<UnityTransport>();
        });
        // StartHost makes this process both server and client 0, and Player uses that to spawn the
        // local player object.
        manager.StartHost();
        return manager;
    }

    // The client's master interactor after it found a game in a room with these properties.
    public static ClientMasterInteractor JoinedRoom(bool isPublic, bool wasPrivate = false)
    {
        ClientMasterInteractor interactor = null;
        EngineHost.Build(() =>
        {
            var go = new GameObject("ClientMaster");
            var connector = go.AddComponent<ClientToMasterConnector>().Set("connectOnStart", false);
            interactor = go.AddComponent<ClientMasterInteractor>().Set("_masterConnector", connector)
                .Set("_allModes", SO<AllGameModes>()).Set("_serverFound", SO<GameEvent>()).Set("_masterConnectionClosed", SO<GameEvent>());
        });
        var game = new GameInfoPacket { Id = 1, Address = "127.0.0.1:7777", Name = "Room" };
        game.Properties.Set("mst.roomIsPublic", isPublic);
        // mst.roomWasPrivate is written only when true, so otherwise the key is absent rather than
        // false; Room does the same on the server side.
        if (wasPrivate) game.Properties.Set("mst.roomWasPrivate", true);
        interactor.ConnectTo(game, PlayerPrefabType.Player);
        return interactor;
    }

    // The client's leaderboards singleton and its UGS sign-in.
    public static PlayerLeaderboards Leaderboards(params LeaderboardInfo[] boards)
    {
        // Services are reset so that sign-in or leaderboard state from an earlier test doesn't
        // carry over.
        Unity.Services.Core.UnityServices.Reset();
        PlayerLeaderboards leaderboards = null;
        EngineHost.Build(() =>
        {
            var go = new GameObject("Services");
            go.AddComponent<UGSAuth>();
            leaderboards = go.AddComponent<PlayerLeaderboards>()
                .Set("_leaderboardsInfo", SO<LeaderboardsInfo>(("_leaderboards", new System.Collections.Generic.List<LeaderboardInfo>(boards))));
        });
        EngineHost.Step();
        return leaderboards;
    }

    public static RoomOptions Room(bool isPublic = true, bool wasPrivate = false)
    {
        // IsPublic and the mst.roomIsPublic custom option are always set to the same value.
        var room = new RoomOptions { Name = "Room", IsPublic = isPublic };
        room.CustomOptions.Set("mst.roomIsPublic", isPublic);
        if (wasPrivate) room.CustomOptions.Set("mst.roomWasPrivate", true);
        return room;
    }

    // A player prefab spawned for `clientId`: the player object of a connected client (the host's is 0), else owned by a
    // client whose RPCs don't run in this process.
    public static Player Player(ulong clientId, string xsollaId, Action<PlayerData> data = null)
    {
        Player player = null;
        EngineHost.Build(() =>
        {
            var go = new GameObject("Player " + clientId);
            go.AddComponent<NetworkObject>();
            player = go.AddComponent<Player>();
            var d = go.AddComponent<PlayerData>();
            var network = go.AddComponent<NetworkPlayer>();
            // Player and NetworkPlayer share one PlayerData, which points back to both of them.
            player.Data = network.Data = d.Set("_player", player).Set("_networkPlayer", network);
            d.camera = Child(go, "Camera").AddComponent<Camera>();
            d.camera.gameObject.AddComponent<TrackedPoseDriver>();
            d.camera.gameObject.AddComponent<AudioListener>();
            d.leftHandController = Child(go, "Left");
            d.leftHandController.AddComponent<ActionBasedController>();
            d.rightHandController = Child(go, "Right");
            d.rightHandController.AddComponent<ActionBasedController>();
            var constraints = Child(go, "Constraints");
            d.leftArmPosConstraint = constraints.AddComponent<PositionConstraint>();
            d.rightArmPosConstraint = constraints.AddComponent<PositionConstraint>();
            d.leftArmRotConstraint = constraints.AddComponent<RotationConstraint>();
            d.rightArmRotConstraint = constraints.AddComponent<RotationConstraint>();
            d.headConstraint = constraints.AddComponent<HeadConstraint>();
            d.PodHolster = Child(go, "Holster");
            d.MarkerSocket = Child(go, "Socket").AddComponent<MarkerSocket>();
            d.Rb = go.AddComponent<Rigidbody>();
            // The callback runs after all defaults are wired, so it can replace any of them, as
            // the rating tests do with RatingInfo.
            data?.Invoke(d);
        });
        // The ID is set before spawning, and a null ID becomes an empty string.
        player.Network.NetworkXsollaID.Value = xsollaId ?? string.Empty;
        var networkObject = player.GetComponent<NetworkObject>();
        if (NetworkManager.Singleton.ConnectedClients.ContainsKey(clientId)) networkObject.SpawnAsPlayerObject(clientId);
        else networkObject.SpawnWithOwnership(clientId);
        return player;
    }

    public static GameObject Child(GameObject parent, string name)
    {
        var child = new GameObject(name);
        child.transform.SetParent(parent.transform);
        return child;
    }

    // A client signed in to Xsolla with its attributes loaded (Auth initialized).
    public static Auth SignIn(string username, params (string Key, string Value)[] attributes)
    {
        // The account is looked up by username after sign-in, and its attributes are written
        // before Auth is built so that LogIn loads them.
        XsollaAuth.SignIn(username, "secret", null, null);
        var account = XsollaBackend.FindByUsername(username);
        foreach (var (key, value) in attributes) XsollaBackend.SetAttribute(account.Id, key, value);
        Auth auth = null;
        EngineHost.Build(() => auth = new GameObject("Auth").AddComponent<Auth>()
            .Set("_loginHappened", SO<GameEvent>()).Set("_authInitialized", SO<GameEvent>())
            .Set("_logoutHappened", SO<GameEvent>()).Set("_attributesRefreshed", SO<GameEvent>()));
        auth.LogIn();
        // Waits at most one second for initialization without checking the result, so a caller
        // that depends on it has to assert auth.Initialized itself.
        EngineHost.RunUntil(() => auth.Initialized, 1f);
        return auth;
    }
}
