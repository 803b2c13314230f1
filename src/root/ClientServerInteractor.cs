/*
 * Relays a game mode's state from the server to every client and carries client requests back to
 * the server. On the server, Init subscribes to the mode's state, round, winner, waiting-time and
 * admin events, and later to each team's events. Most handlers cache the value, raise the matching
 * C# event for local listeners and, while _connectedClients is positive, call a ClientRpc that
 * stores the same value on clients and raises the same event there. A client starts the join
 * sequence from OnNetworkSpawn: it requests a spawn, hooks up the CommonRoom, waits half a second,
 * and then asks the server for the current scores. Quit, restart, start-area swap, custom layout
 * upload, X-Ball signals and admin changes use the same pairs of server and client RPCs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using NaughtyAttributes;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;

public partial class ClientServerInteractor : NetworkBehaviour
{
    /// <summary>
    /// Scriptable events raised on the instance where something happens; the X-Ball, quit and
    /// restart ones are raised on clients by the matching ClientRpc.
    /// </summary>
    [SerializeField] GameEvent _interactorAvailableEvent;
    [SerializeField] GameEvent _interactorInitializedEvent;
    [SerializeField] GameEvent _networkRestartHappenedEvent;
    [SerializeField] GameEvent _shouldQuitHappenedEvent;
    [SerializeField] GameEvent _xBallBuzzerPressed;
    [SerializeField] GameEvent _xBallTeamConceded;
    [SerializeField] MapVotingServer _mapVotingServer;
    [SerializeField] ConcedeVoting _concedeVoting;
    [SerializeField] AdminPanelServer _adminPanelServer;
    [SerializeField] VoiceChatNetwork _voiceChatNetwork;
    [SerializeField] RpcCallbacks _rpcCallbacks;

    [SerializeField] GameObject _playerTemplate,
                                _invisiblePlayerTemplate,
                                _spectatorTemplate;
    [SerializeField] TagSpawner _tokenSpawner;

    const string _logStart = "[ClientServerInteractor]";

    public event UnityAction InitHappened;
    public event UnityAction<State> ModeStateChanged;
    public event UnityAction<TeamName, int> WinningPointsChanged;
    public event UnityAction<TeamName> GameWinnerSet;
    public event UnityAction<TeamName, int> TeamPlayersChanged;
    public event UnityAction<TeamName> TeamKilled;
    public event UnityAction<byte> CommonRoomIsFull;
    public event UnityAction<TeamName, float> TeamHoldTimeChanged;
    public event UnityAction<float> CommonRoomWaitingTimeChanged;
    public event UnityAction<int> ConnectedPlayersChanged;
    public event UnityAction<TeamName> TeamChangerOpenning;
    public event UnityAction<TeamName> TeamChangerClosing;
    public event UnityAction<int> ModeRoundChanged;
    public event UnityAction<ulong, PlayerPrefabType, int, int> ClientConnected;
    public event UnityAction<ulong> PlayerConnected;
    public event UnityAction<ulong, PlayerPrefabType, int, int> ClientDisconnected;
    public event UnityAction<ulong> PlayerDisconnected;
    public event UnityAction<float> XBallTimeChanged;
    public event UnityAction<TeamName, int> TeamTagsChanged;
    public event UnityAction CoverFeatureDisabled;
    public event UnityAction<NetworkPlayer> PlayerKicked;

    /// <summary>
    /// Set to true by Init. InitModeStateChangedListeners raises its events only while this is
    /// true.
    /// </summary>
    public bool Initialized
    {
        get => _initialized;
        private set
        {
            _initialized = value;
            if (_initialized) Logger.Log($"{_logStart} Interactor is initialized!");
        }
    }
    public GameMode GameMode => _gameMode;
    public GameMode.Modes Mode => _mode;
    public State CurrentState => _curState;
    public Team TeamA => _gameMode.TeamA;
    public Team TeamB => _gameMode.TeamB;
    public int TeamAPoints => _teamAPoints;
    public int TeamBPoints => _teamBPoints;
    public int Round => _round;
    public float TeamAHoldTime => _teamAHoldTime;
    public float TeamBHoldTime => _teamBHoldTime;
    public float TimeToHoldKOTH => _timeToHoldKOTH;
    public int TeamATags => _teamATags;
    public int TeamBTags => _teamBTags;
    public int TagsToWinKC => _tagsToWinKC;
    public int ConnectedClients => _connectedClients;

    /// <summary>
    /// The setter raises ConnectedPlayersChanged only when the value actually changes, so setting 3
    /// when the count is already 3 does nothing. OnConnectedPlayersChangedClientRpc writes the
    /// backing field directly and raises the event itself.
    /// </summary>
    public int ConnectedPlayers
    {
        get => _connectedPlayers;
        set
        {
            if (_connectedPlayers == value)
                return;

            _connectedPlayers = value;
            OnConnectedPlayersChanged(_connectedPlayers);
        }
    }
    public MapVotingServer MapVotingServer => _mapVotingServer;
    public VoiceChatNetwork VoiceChatNetwork => _voiceChatNetwork;
    public ConcedeVoting ConcedeVoting => _concedeVoting;
    public AdminPanelServer AdminPanelServer => _adminPanelServer;
    public RpcCallbacks RpcCallbacks => _rpcCallbacks;

    GameMode _gameMode;
    CommonRoom _commonRoom;
    Map _modeLevelMap;
    GameMode.Modes _mode;
    /// <summary>
    /// Written by OnModeStateChanged on the server and by OnModeStateChangedClientRpc on clients.
    /// </summary>
    State _curState;
    bool _initialized;
    /// <summary>
    /// In every handler below, the A fields hold TeamName.Red values and the B fields hold any
    /// other team name.
    /// </summary>
    int _teamAPlayers, _teamBPlayers;
    int _teamAPoints, _teamBPoints;
    float _teamAHoldTime, _teamBHoldTime;
    float _timeToHoldKOTH;
    int _teamATags, _teamBTags;
    int _tagsToWinKC;
    TeamName _gameWinner;
    /// <summary>
    /// Decremented in OnClientDisconnected. Every ClientRpc call in this class is skipped while
    /// this is zero or below, so with no clients only the local events fire.
    /// </summary>
    int _connectedClients;
    int _connectedPlayers;
    /// <summary>
    /// Client-side cache filled on the first SwapStartAreasRequestClientRpc, so the registry lookup
    /// runs only once.
    /// </summary>
    StartArea _teamAStartArea;
    StartArea _teamBStartArea;
    int _round;
    /// <summary>
    /// The layout most recently sent by CustomLayoutUploadRequest. It is compared by == to skip
    /// uploading the same layout twice.
    /// </summary>
    Layout _lastUploadedLayout;

    /// <summary>
    /// Starts at 0. The server writes it in SpawnRoutine and OnRoomAdminChanged; clients can only
    /// read it.
    /// </summary>
    public readonly NetworkVariable<ulong> NetworkAdminId = new NetworkVariable<ulong>(
        0,
        NetworkVariableReadPermission.Everyone, // default
        NetworkVariableWritePermission.Server);

    #region Init settings

    /// <summary>
    /// Mode-specific limits (KOTH hold time, Kill Confirmed tag target) are copied before anything
    /// else so that RequestInitServerRpc can send them later. Team events are not hooked here
    /// because the teams do not exist yet; see OnTeamsCreated. Initialized becomes true before
    /// InitHappened and the scriptable event fire, so their listeners already see it as true.
    /// </summary>
    public void Init(GameMode mode)
    {
        _gameMode = mode;
        _mode = _gameMode.ModeName;
        if (mode is GameModeKOTH koth)
        {
            _timeToHoldKOTH = koth.CapturePointInfo.TimeToHold;
        }
        if (mode is GameModeKillConfirmed kc)
        {
            _tagsToWinKC = kc.TagsToWin;
        }
        if (mode is GameModeXBall xball)
        {
            xball.TimeChanged += OnXBallTimeChanged;
        }

        _gameMode.StateChanged += OnModeStateChanged;
        _gameMode.TeamsCreated += OnTeamsCreated;
        _gameMode.TeamsInited += OnTeamsInited;
        _gameMode.GameWinnerSet += OnGameWinnerSet;
        _gameMode.CommonRoomWaitingTimeChanged += OnCommonRoomWaitingTimeChanged;
        _gameMode.RoundChanged += OnModeRoundChanged;
        _gameMode.RoomAdmin.RoomAdminChanged += OnRoomAdminChanged;

        // The CommonRoom is optional. When the registry has none, no room is wired and init
        // continues.
        if (ObjectsRegistry.TryGetObjectOfType(typeof(CommonRoom), out var obj))
        {
            _commonRoom = (CommonRoom)obj;
        }

        if (_commonRoom != null)
        {
            _commonRoom.InitServerInteractor(this);
        }

        _concedeVoting.InitInteractor(this);
        _adminPanelServer.Init(_gameMode.ModeInfo, _gameMode.RoomController, this);
        _mapVotingServer.Init(this);
        _tokenSpawner.Init(_gameMode);
        Initialized = true;
        InitHappened?.Invoke();
        _interactorInitializedEvent.Raise();
    }

    /// <summary>
    /// Runs on the server only. Removing the handler before adding it keeps exactly one
    /// subscription when the component is disabled and enabled again.
    /// </summary>
    void OnEnable()
    {
        if(!Utils.IsServer) return;
        NetworkManager.Singleton.OnClientDisconnectCallback -= OnClientDisconnected;
        NetworkManager.Singleton.OnClientDisconnectCallback += OnClientDisconnected;
    }

    void OnDisable()
    {
        if (_gameMode != null)
        {
            if(_gameMode is GameModeXBall xball)
                xball.TimeChanged -= OnXBallTimeChanged;
            
            _gameMode.StateChanged -= OnModeStateChanged;
            _gameMode.TeamsCreated -= OnTeamsCreated;
            _gameMode.TeamsInited -= OnTeamsInited;
            _gameMode.GameWinnerSet -= OnGameWinnerSet;
            _gameMode.RoundChanged -= OnModeRoundChanged;
            _gameMode.RoomAdmin.RoomAdminChanged -= OnRoomAdminChanged;

            // TeamA and TeamB stay null until the mode creates the teams, so team handlers are
            // removed only for teams that exist.
            if (_gameMode.TeamA != null)
            {
                _gameMode.TeamA.TeamPlayersChanged -= OnTeamPlayersChanged;
                _gameMode.TeamA.TeamHoldTimeChanged -= OnTeamHoldTimeChanged;
                _gameMode.TeamA.WinningPointsChanged -= OnWinningPointsChanged;
                _gameMode.TeamA.TeamKilled -= OnTeamKilled;
                _gameMode.TeamA.TeamTagsChanged -= OnTeamTagsChanged;
            }

            if (_gameMode.TeamB != null)
            {
                _gameMode.TeamB.TeamPlayersChanged -= OnTeamPlayersChanged;
                _gameMode.TeamB.TeamHoldTimeChanged -= OnTeamHoldTimeChanged;
                _gameMode.TeamB.WinningPointsChanged -= OnWinningPointsChanged;
                _gameMode.TeamB.TeamKilled -= OnTeamKilled;
                _gameMode.TeamB.TeamTagsChanged -= OnTeamTagsChanged;
            }
        }
    }

    /// <summary>
    /// Only non-server instances raise the available event here. The server raises it in
    /// SpawnRoutine instead.
    /// </summary>
    void Start()
    {
        if (!IsServer)
        {
            Utils.W1(() => _interactorAvailableEvent.Raise());
        }
    }

    #endregion

    #region Listeners from server

    /// <summary>
    /// The state travels to clients as its type name rather than as an object. On CommonRoomFull,
    /// the map is resolved from the room's "roomLevel" custom option and sent as its Id cast to
    /// byte. Clients use that byte as the index into AllMaps.
    /// </summary>
    void OnModeStateChanged(State prevState, State state)
    {
        _curState = state;
        
        if (state is CommonRoomFull)
        {
            var levelName = _gameMode.RoomOptions.CustomOptions.AsString("roomLevel");
            _modeLevelMap = GameScenes.Instance.Maps[levelName];
            CommonRoomIsFull?.Invoke((byte)_modeLevelMap.Id);
            if(_connectedClients > 0)
                OnCommonRoomFullClientRpc((byte)_modeLevelMap.Id);
        }

        ModeStateChanged?.Invoke(state);
        if(_connectedClients > 0)
            OnModeStateChangedClientRpc(state.GetType().ToString());
    }
    
    /// <summary>
    /// Raises the init events on the server at once. Clients raise them only after the level scene
    /// is active.
    /// </summary>
    void InitModeLevelObjects()
    {
        InitModeStateChangedListeners();
        if(_connectedClients > 0)
            InitModeStateChangedListenersClientRpc();
    }

    /// <summary>
    /// Only player-count changes are hooked at creation. The remaining team events wait for
    /// OnTeamsInited, which also starts level object init.
    /// </summary>
    void OnTeamsCreated()
    {
        _gameMode.TeamA.TeamPlayersChanged += OnTeamPlayersChanged;
        _gameMode.TeamB.TeamPlayersChanged += OnTeamPlayersChanged;
    }

    void OnTeamsInited()
    {
        _gameMode.TeamA.WinningPointsChanged += OnWinningPointsChanged;
        _gameMode.TeamA.TeamHoldTimeChanged += OnTeamHoldTimeChanged;
        _gameMode.TeamA.TeamKilled += OnTeamKilled;
        _gameMode.TeamA.TeamTagsChanged += OnTeamTagsChanged;

        _gameMode.TeamB.WinningPointsChanged += OnWinningPointsChanged;
        _gameMode.TeamB.TeamHoldTimeChanged += OnTeamHoldTimeChanged;
        _gameMode.TeamB.TeamKilled += OnTeamKilled;
        _gameMode.TeamB.TeamTagsChanged += OnTeamTagsChanged;

        InitModeLevelObjects();
    }

    void OnModeRoundChanged(int round)
    {
        _round = round;
        ModeRoundChanged?.Invoke(round);
        if (_connectedClients > 0)
            OnModeRoundChangedClientRpc(round);
    }

    /// <summary>
    /// Client mirror of OnModeRoundChanged. It caches the round so the Round property reads the
    /// same on both sides.
    /// </summary>
    [ClientRpc]
    void OnModeRoundChangedClientRpc(int round)
    {
        _round = round;
        ModeRoundChanged?.Invoke(round);
    }

    /// <summary>
    /// Red updates the A points; any other team name updates the B points.
    /// </summary>
    void OnWinningPointsChanged(TeamName teamName, int winningPoints)
    {
        if (teamName == TeamName.Red)
            _teamAPoints = winningPoints;
        else
            _teamBPoints = winningPoints;

        WinningPointsChanged?.Invoke(teamName, winningPoints);
        if (_connectedClients > 0)
            OnWinningPointsChangedClientRpc(teamName, winningPoints);
    }

    void OnGameWinnerSet(TeamName teamName)
    {
        _gameWinner = teamName;
        GameWinnerSet?.Invoke(_gameWinner);

        if (_connectedClients > 0)
            OnGameWinnerSetClientRpc(teamName);
    }

    /// <summary>
    /// On the server this handler only caches and forwards the count. The local TeamPlayersChanged
    /// event is raised in ClientSyncStateClientRpc.
    /// </summary>
    void OnTeamPlayersChanged(TeamName team, int amount)
    {
        if (team == TeamName.Red)
            _teamAPlayers = amount;
        else
            _teamBPlayers = amount;

        if (_connectedClients > 0)
            OnTeamPlayersChangedClientRpc(team, amount);
    }

    void OnTeamHoldTimeChanged(TeamName teamName, float time)
    {
        if (teamName == TeamName.Red)
            _teamAHoldTime = time;
        else
            _teamBHoldTime = time;

        TeamHoldTimeChanged?.Invoke(teamName, time);
        if (_connectedClients > 0)
            OnTeamHoldTimeChangedClientRpc(teamName, time);
    }

    void OnTeamKilled(TeamName team)
    {
        TeamKilled?.Invoke(team);
        if (_connectedClients > 0)
            OnTeamKilledClientRpc(team);
    }
    
    void OnConnectedPlayersChanged(int players)
    {
        ConnectedPlayersChanged?.Invoke(players);
    }

    /// <summary>
    /// Only pushes the count to clients. The server's own ConnectedPlayers value is not touched
    /// here.
    /// </summary>
    public void SyncConnectedPlayers(int players)
    {
        if(_connectedClients > 0)
            OnConnectedPlayersChangedClientRpc(players);
    }

    /// <summary>
    /// Writing the field directly bypasses the setter's equality check, so the event fires on every
    /// call, even when the value is unchanged.
    /// </summary>
    [ClientRpc]
    void OnConnectedPlayersChangedClientRpc(int players)
    {
        _connectedPlayers = players;
        ConnectedPlayersChanged?.Invoke(players);
    }

    /// <summary>
    /// Classifies the leaving client as player or spectator, updates both counters, and then
    /// reports the result.
    /// </summary>
    void OnClientDisconnected(ulong id)
    {
        var playerObject = NetworkManager.Singleton.ConnectedClients[id].PlayerObject;
        var playerType = PlayerPrefabType.Player;
        if (playerObject != null)
        {
            // An object without a NetworkPlayer component counts as a spectator. A real player has
            // its kicked handler removed so the despawned object is no longer referenced.
            if (!playerObject.TryGetComponent<NetworkPlayer>(out var target))
            {
                playerType = PlayerPrefabType.Spectator;
            }
            else
            {
                target.PlayerKicked -= OnPlayerKicked;
            }
        }

        _connectedClients--;

        // A client counts as a player if it had a player object, or if ConnectedPlayers exceeds
        // the registry count. Example: with no player object, ConnectedPlayers 4 and
        // PlayersRegistry.Count 3, the client is a player and the count drops to 3, which raises
        // ConnectedPlayersChanged through the setter.
        var playerCondition = playerObject != null && playerType == PlayerPrefabType.Player;
        var countCondition = ConnectedPlayers > PlayersRegistry.Count;

        if (playerCondition || countCondition)
        {
            playerType = PlayerPrefabType.Player;
            ConnectedPlayers -= 1;
        }
        else
        {
            playerType = PlayerPrefabType.Spectator;
        }

        // Both counts passed here already include this disconnect.
        ClientDisconnected?.Invoke(id, playerType, _connectedClients, _connectedPlayers);
        if (playerType == PlayerPrefabType.Player)
            PlayerDisconnected?.Invoke(id);
    }

    #endregion

    #region Listeners from client

    /// <summary>
    /// Overwrites both cached counts and raises TeamPlayersChanged for both teams, even a team
    /// whose count did not change.
    /// </summary>
    [ClientRpc]
    void ClientSyncStateClientRpc(int teamAPlayers, int teamBPlayers)
    {
        Logger.Log($"{_logStart} [ClientSyncStateClientRpc] State is synced!");
        _teamAPlayers = teamAPlayers;
        _teamBPlayers = teamBPlayers;
        TeamPlayersChanged?.Invoke(TeamName.Red, _teamAPlayers);
        TeamPlayersChanged?.Invoke(TeamName.Blue, _teamBPlayers);
    }

    void OnCommonRoomWaitingTimeChanged(float time)
    {
        CommonRoomWaitingTimeChanged?.Invoke(time);
        if (_connectedClients > 0)
            OnCommonRoomWaitingTimeChangedClientRpc(time);
    }

    [ClientRpc]
    void OnCommonRoomWaitingTimeChangedClientRpc(float time)
    {
        CommonRoomWaitingTimeChanged?.Invoke(time);
    }

    /// <summary>
    /// GetType().ToString() gives the namespace-qualified name without an assembly. Type.GetType
    /// resolves such a name only in the calling assembly or the core library, so state types must
    /// live there for this lookup to work.
    /// </summary>
    [ClientRpc]
    void OnModeStateChangedClientRpc(string stateTypeName)
    {
        var state = ModesInfoProvider.FindState(Type.GetType(stateTypeName));
        _curState = state;
        Logger.Log($"{_logStart} [OnModeStateChangedClientRpc] StateTypeName: {stateTypeName}; " +
                   $"Found state type: {state.GetType()}");
        
        ModeStateChanged?.Invoke(state);
    }

    /// <summary>
    /// The byte comes from OnModeStateChanged and is used as an index into AllMaps. It also sets
    /// _modeLevelMap, which InitModeStateChangedListenersClientRpc relies on.
    /// </summary>
    [ClientRpc]
    void OnCommonRoomFullClientRpc(byte mapId)
    {
        _modeLevelMap = GameScenes.Instance.AllMaps[mapId];
        CommonRoomIsFull?.Invoke(mapId);
    }

    /// <summary>
    /// Any client may call this. Counts are taken from the live teams rather than the cached
    /// fields, and the result goes to all clients, not only the caller.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    public void SyncTeamPlayersServerRpc()
    {
        _teamAPlayers = TeamA.Count;
        _teamBPlayers = TeamB.Count;
        if(_connectedClients > 0)
            ClientSyncStateClientRpc(_teamAPlayers, _teamBPlayers);
    }

    /// <summary>
    /// Unlike the other team handlers, this one receives the Team object and sends its Name.
    /// </summary>
    void OnTeamTagsChanged(Team team, int count)
    {
        TeamTagsChanged?.Invoke(team.Name, count);
        if(_connectedClients > 0)
            OnTeamTagsChangedClientRpc(team.Name, count);
    }

    /// <summary>
    /// The server opens or closes the team changer locally and mirrors the action on clients. This
    /// method and CloseTeamChanger differ only in the event they raise.
    /// </summary>
    public void OpenTeamChanger(TeamName teamName)
    {
        TeamChangerOpenning?.Invoke(teamName);
        if(_connectedClients > 0)
            OpenTeamChangerClientRpc(teamName);
    }

    public void CloseTeamChanger(TeamName teamName)
    {
        TeamChangerClosing?.Invoke(teamName);
        if(_connectedClients > 0)
            CloseTeamChangerClientRpc(teamName);
    }

    #endregion

    #region Connection settings

    /// <summary>
    /// The server and clients both start SpawnRoutine, which branches on its own.
    /// </summary>
    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();
        if (!IsServer)
        {
            Logger.Log($"{_logStart} In local OnNetworkSpawn");
        }
        StartCoroutine(SpawnRoutine());
    }

    public override void OnNetworkDespawn()
    {
        Logger.Log($"{_logStart} [OnNetworkDespawn]");
        base.OnNetworkDespawn();
    }

    /// <summary>
    /// The server publishes the admin id and raises the available event, then stops. A client
    /// follows the join sequence instead; the half-second wait comes before the init request.
    /// </summary>
    IEnumerator SpawnRoutine()
    {
        if (Utils.IsServer)
        {
            NetworkAdminId.Value = _gameMode.RoomAdmin.AdminId;
            _interactorAvailableEvent.Raise();
            yield break;
        }

        Logger.Log($"{_logStart} Requesting to spawn as {ClientMasterInteractor.Instance.PlayerPrefabType}");
        // Sends the locally chosen prefab type so the server can spawn the right template for this
        // client.
        RequestSpawnServerRpc(Utils.LocalClientId, ClientMasterInteractor.Instance.PlayerPrefabType);
        
        if (ObjectsRegistry.TryGetObjectOfType(typeof(CommonRoom), out var obj))
        {
            _commonRoom = (CommonRoom)obj;
        }

        if (_commonRoom != null)
        {
            _commonRoom.InitServerInteractor(this);
        }

        // Delays RequestInitServerRpc by half a second after the spawn request.
        yield return Utils.WaitForSeconds(0.5f);

        RequestInitServerRpc();
    }

    #endregion

    #region Level settings

    /// <summary>
    /// Said about readiness to init level.
    /// It's mean that individual components are ready to interact server & client.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    public void RequestInitServerRpc() 
    {
        // Starts from the cached values and switches to the live team values only when both teams
        // exist.
        int teamAPoints = _teamAPoints;
        int teamATags = _teamATags;
        int teamBPoints = _teamBPoints;
        int teamBTags = _teamBTags;

        if (TeamA != null && TeamB != null)
        {
            teamAPoints = _gameMode.TeamA.WinningPoints;
            teamATags = _gameMode.TeamA.Tags;
            teamBPoints = _gameMode.TeamB.WinningPoints;
            teamBTags = _gameMode.TeamB.Tags;
        }


        // Every value is cast to ushort, so the fraction of the KOTH hold time is dropped (45.8
        // becomes 45). The reply goes to all clients, so existing clients get the scores again
        // whenever one joins.
        if(_connectedClients > 0)
            InitClientRpc(_mode, (ushort)_timeToHoldKOTH, (ushort)_tagsToWinKC,
            (ushort)teamAPoints, (ushort)teamBPoints,
            (ushort)teamATags, (ushort)teamBTags, (ushort)_gameMode.Round);
    }

    /// <summary>
    /// Raises both events only once Init has set Initialized; otherwise it just logs.
    /// </summary>
    void InitModeStateChangedListeners()
    {
        if (Initialized)
        {
            _interactorAvailableEvent.Raise();
            _interactorInitializedEvent.Raise();
        }
        else
            Logger.Log($"{_logStart} [InitModeStateChangedListeners] _initialized == false !");
    }

    /// <summary>
    /// Waits until the scene of _modeLevelMap is active before raising the events, so _modeLevelMap
    /// must already be set, normally by OnCommonRoomFullClientRpc.
    /// </summary>
    [ClientRpc]
    void InitModeStateChangedListenersClientRpc()
    {
        StartCoroutine(
            Utils.WaitUntilSceneIsActiveRoutine(
                _modeLevelMap.SceneName,
                InitModeStateChangedListeners));
    }

    /// <summary>
    /// Send necessary initial information to a single client only and only once (when client connects)
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    public void RequestPlayerInitServerRpc(ulong clientId)
    {
        // Targets only the requesting client, so the reply is not broadcast.
        ClientRpcParams sendParams = new ClientRpcParams
        {
            Send = new ClientRpcSendParams { TargetClientIds = new[] { clientId } }
        };
        
        // If the game is already running, the new player is spawn-killed before the client is told
        // to finish, and the flag tells the client to reset its position.
        var midGameJoin = _gameMode.GameInProgress;
        if (Utils.NetworkManagerExists && NetworkManager.Singleton.ConnectedClients.ContainsKey(clientId))
        {
            // Runs only when the id is still in ConnectedClients; for a client that already left,
            // nothing is sent.
            var targetPlayer = NetworkManager.Singleton.ConnectedClients[clientId].PlayerObject.GetComponent<Player>();
            if (!midGameJoin)
            {
                if(_connectedClients > 0)
                    FinishPlayerInitClientRpc(false, sendParams); // told local client that the player is spawned!
                return;
            }

            // The follow-up RPC is handed to Utils.W1 after the spawn kill.
            targetPlayer.Network.SpawnKill();
            Utils.W1(() =>
            {
                if(_connectedClients > 0)
                    FinishPlayerInitClientRpc(true, sendParams); // told local client that the player is spawned, but it's necessary to reset position!
            });
        }
    }

    /// <summary>
    /// Runs on the targeted client. It opens the local player's eyes and, for a mid-game join, lets
    /// the player's network component finish its own setup.
    /// </summary>
    [ClientRpc]
    void FinishPlayerInitClientRpc(bool midGameJoin, ClientRpcParams rpcParams = default)
    {
        if (PlayerUtils.LocalPlayer != null)
        {
            PlayerUtils.LocalPlayer.Blink.OpenEyes();
            if (midGameJoin)
            {
                PlayerUtils.LocalPlayer.Network.OnMidGameJoinInitFinished(this);
            }
        }
    }
    #endregion

    #region Commands

    /// <summary>
    /// Server only. The quit event is raised on clients only, not on the server.
    /// </summary>
    public void SendQuitEvent()
    {
        if(Utils.IsNotServer) return;

        if (_connectedClients > 0)
            SendQuitEventClientRpc();
    }

    [ClientRpc]
    void SendQuitEventClientRpc()
    {
        _shouldQuitHappenedEvent.Raise();
    }

    /// <summary>
    /// Server only. Like SendQuitEvent, it raises the restart event on clients only.
    /// </summary>
    public void NetworkRestart()
    {
        if(Utils.IsNotServer) return;
        
        if (_connectedClients > 0)
            NetworkRestartClientRpc();
    }

    [ClientRpc]
    void NetworkRestartClientRpc()
    {
        _networkRestartHappenedEvent.Raise();
    }

    /// <summary>
    /// The server swaps its own areas and then sends team A's new position. Clients compare against
    /// that target instead of swapping blindly.
    /// </summary>
    public void SwapStartAreasRequest()
    {
        SwapStartAreas(TeamA.StartArea, TeamB.StartArea);
        if(_connectedClients > 0)
            SwapStartAreasRequestClientRpc(TeamA.StartArea.transform.position);
    }

    [ClientRpc]
    void SwapStartAreasRequestClientRpc(Vector3 teamATarget)
    {
        // Assumes the registry returns two StartArea objects and tells them apart by their Team
        // field.
        if (_teamAStartArea == null || _teamBStartArea == null)
        {
            ObjectsRegistry.TryGetObjectsOfType(typeof(StartArea), out var objs);
            var left = (StartArea)objs[0];
            var right = (StartArea)objs[1];

            _teamAStartArea = left.Team == TeamName.Red ? left : right;
            _teamBStartArea = left.Team == TeamName.Red ? right : left;
        }
        
        // Makes the RPC idempotent: a client whose team A area already sits at the target does not
        // swap back.
        if (SwapRequired(teamATarget))
        {
            SwapStartAreas(_teamAStartArea, _teamBStartArea);
        }
    }

    /// <summary>
    /// The 0.1 tolerance absorbs float error. For example, an area at z = 10 with a target at z =
    /// -10 is 20 apart, so a swap happens.
    /// </summary>
    bool SwapRequired(Vector3 teamATarget)
    {
        return Vector3.Distance(_teamAStartArea.transform.position, teamATarget) > 0.1f;
    }

    /// <summary>
    /// Exchanges the positions, turns each area 180 degrees around world Y and negates its local z
    /// scale. Applying it twice restores the original layout.
    /// </summary>
    void SwapStartAreas(StartArea left, StartArea right)
    {
        var swap = left.transform.position;

        left.transform.position = right.transform.position;
        left.transform.Rotate(0f, 180f, 0f, Space.World);
        var leftScale = left.transform.localScale;
        leftScale.z *= -1f;
        left.transform.localScale = leftScale;

        right.transform.position = swap;
        right.transform.Rotate(0f, 180f, 0f, Space.World);
        var rightScale = right.transform.localScale;
        rightScale.z *= -1f;
        right.transform.localScale = rightScale;
    }

    /// <summary>
    /// Local listeners get the full float, while clients get it cast to ushort, so 12.9 arrives as
    /// 12.
    /// </summary>
    void OnXBallTimeChanged(float time)
    {
        XBallTimeChanged?.Invoke(time);
        if (_connectedClients > 0)
            OnXBallTimeChangedClientRpc((ushort)time);
    }

    [ClientRpc]
    void OnXBallTimeChangedClientRpc(ushort time)
    {
        XBallTimeChanged?.Invoke(time);
    }

    /// <summary>
    /// Server only. The client RPC goes out only when RoomOptions.IsPublic is true, and the server
    /// raises no local CoverFeatureDisabled.
    /// </summary>
    public void DisableCoverFeature()
    {
        if(Utils.IsNotServer) return;
        
        bool isPrivateRoom = _gameMode.RoomOptions.IsPublic;
        Logger.Log($"{_logStart} [DisableCoverFeature] room public: {isPrivateRoom}");

        if (isPrivateRoom)
        {
            if(_connectedClients > 0)
                DisableCoverFeatureClientRpc();
        }
    }

    [ClientRpc]
    void DisableCoverFeatureClientRpc()
    {
        CoverFeatureDisabled?.Invoke();
    }

    void OnPlayerKicked(NetworkPlayer player)
    {
        Logger.Log($"{_logStart} Player {player.OwnerClientId} was kicked!");
        PlayerKicked?.Invoke(player);
    }

    /// <summary>
    /// Splits the local layout text into up to three chunks for FixedString4096Bytes RPC arguments.
    /// </summary>
    public void CustomLayoutUploadRequest()
    {
        Logger.Log($"{_logStart} CustomLayoutUploadRequest");
        if (!PlayerLayout.ExistsAndLoaded)
        {
            Logger.LogError($"{_logStart} PlayerLayout ExistsAndLoaded is false!");
            return;
        }

        if (PlayerLayout.Instance.Layout == _lastUploadedLayout)
        {
            Logger.LogError($"{_logStart} This layout is already uploaded!");
            return;
        }

        
        // This is a character count taken from string Length.
        var bytesCount = PlayerLayout.Instance.LayoutTxt.Length;
        // The first chunk is characters 0 to 4000. For a 3000-character text it is the whole text
        // and only one part is sent.
        var chunkLength = bytesCount > 4000 ? 4001 : bytesCount;
        var part1 = string.Empty;
        part1 = PlayerLayout.Instance.LayoutTxt.Substring(0, chunkLength - 0);
        if (bytesCount > 4000)
        {
            chunkLength = bytesCount > 8000 ? 8001 : bytesCount;
            var part2 = string.Empty;
            // With 9000 characters, part2 is Substring(4001, 4000), covering characters 4001 to
            // 8000, and part3 is Substring(8001, 999).
            part2 = PlayerLayout.Instance.LayoutTxt.Substring(4001, chunkLength - 4001);
            if (bytesCount > 8000)
            {
                // Chunking stops at character 12000; any text beyond that is not sent.
                chunkLength = bytesCount > 12000 ? 12001 : bytesCount;
                var part3 = string.Empty;
                part3 = PlayerLayout.Instance.LayoutTxt.Substring(8001, chunkLength - 8001);
                UploadCustomLayoutServerRpc(new FixedString4096Bytes[] { part1, part2, part3 });
            }
            else
            {
                UploadCustomLayoutServerRpc(new FixedString4096Bytes[] { part1, part2 });
            }
        }
        else
        {
            UploadCustomLayoutServerRpc(new FixedString4096Bytes[] { part1 });
        }

        // Recorded only after the RPC call, so a rejected early return leaves the previous layout
        // in place.
        _lastUploadedLayout = PlayerLayout.Instance.Layout;
    }
    
    /// <summary>
    /// Any client may upload. The parts are joined back in order and checked against the size limit
    /// before saving.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    void UploadCustomLayoutServerRpc(params FixedString4096Bytes[] parts)
    {
        Logger.Log($"{_logStart} UploadCustomLayoutServerRpc");
        // Uploads that arrive after the room closed are dropped.
        if (_gameMode.Server.RoomClosed)
        {
            Logger.LogError($"{_logStart} Couldn't upload custom layout 'cause room is already closed!");
            return;
        }
            

        var content = string.Empty;
        for (var i = 0; i < parts.Length; ++i)
        {
            content += parts[i].ToString();
        }

        // Caps the joined text at 12000 characters.
        if (content.Length > 12000)
        {
            Logger.LogError($"{_logStart} Couldn't upload custom layout 'cause its length is > MaxSize!");
            return;
        }
        
        // Passes both the joined text and the raw parts, together with the map voting server's
        // PerformShuffle as a delegate.
        _gameMode.CustomLayout.Save(content, parts, _mapVotingServer.PerformShuffle);
    }

    /// <summary>
    /// Server only, and only in X-Ball mode. It raises the conceded event locally and on clients;
    /// OnBuzzerPressed follows the same pattern.
    /// </summary>
    public void OnTeamConceded()
    {
        if(Utils.IsNotServer) return;
        
        if (_gameMode is GameModeXBall mode)
        {
            _xBallTeamConceded.Raise();
            if (_connectedClients > 0)
                OnTeamConcededClientRpc();
        }
    }

    public void OnBuzzerPressed()
    {
        if(Utils.IsNotServer) return;
        
        if (_gameMode is GameModeXBall mode)
        {
            _xBallBuzzerPressed.Raise();
            if (_connectedClients > 0)
                OnBuzzerPressedClientRpc();
        }
    }

    [ClientRpc]
    void OnTeamConcededClientRpc()
    {
        _xBallTeamConceded.Raise();
    }
    
    [ClientRpc]
    public void OnBuzzerPressedClientRpc()
    {
        _xBallBuzzerPressed.Raise();
    }
    
    #endregion

    #region RoomAdmin

    /// <summary>
    /// Any client may ask for an admin change.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    public void RoomAdminChangeRequestServerRpc(ulong curAdminId, ulong newAdminId, ServerRpcParams serverRpcParams = default)
    {
        ulong senderId = serverRpcParams.Receive.SenderClientId;
        // Only a request sent by the server itself uses the curAdminId argument. For any other
        // sender, the sender's own id is passed as the current admin.
        _gameMode.RoomAdmin.ChangeAdminRequest(senderId == NetworkManager.ServerClientId ? curAdminId : senderId, newAdminId);
    }

    /// <summary>
    /// Mirrors the mode's admin into the network variable so clients can read it.
    /// </summary>
    void OnRoomAdminChanged(ulong newAdminId)
    {
        NetworkAdminId.Value = newAdminId;
    }
    

    #endregion
}
