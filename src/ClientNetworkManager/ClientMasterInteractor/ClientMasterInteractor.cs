/*
 * Drives client matchmaking against the master server. It reconnects after scene loads and runs a
 * timed search loop that asks the matchmaker for one game. When a game is offered it sends a join
 * request, and when none is offered it can request a new room spawn. A successful join records the
 * address, port and mode, then raises _serverFound. The flags _searchRequestActive,
 * _searchInProgress, _spawning, _joinRequestActive and _gameFound gate each step, and ResetValues
 * clears them. Rooms this client spawned are kept by id in _ownedRooms, filled by the
 * RoomRegistered handler, so a joined game can be recognised as owned.
 */
using MasterServerToolkit.MasterServer;
using MasterServerToolkit.Networking;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using MasterServerToolkit.UI;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

public class ClientMasterInteractor : MonoBehaviour
{
    [SerializeField] ClientToMasterConnector _masterConnector;
    [SerializeField] GameVersionValidator _versionValidator;
    [SerializeField] MstUserID _mstUserId;
    [SerializeField, Scene] string _bootScene;
    [Scene]
    [SerializeField] string _startScene;
    [SerializeField] GameEvent _serverSearchStarted;
    [SerializeField] GameEvent _serverSearchStopped;
    [SerializeField] GameEvent _serverFound;
    [SerializeField] GameEvent _masterConnectionClosed;
    [SerializeField] float _findGameInterval;
    [SerializeField] AllGameModes _allModes;
    [SerializeField] MatchmakingFilters _filters;
    [SerializeField] RatingInfo _ratingInfo;
    [SerializeField] GamesToExclude _gamesToExclude;

    /// <summary>
    /// The first instance to reach Awake wins. The static FindGame and StopSearchRequest
    /// dereference it, so they need that Awake to have run.
    /// </summary>
    public static ClientMasterInteractor Instance;
    public static bool Exists => Instance != null;

    #region NonInspectorFields

    public bool SearchInProgress => _searchInProgress;
    public string Address => _address;
    public ushort Port => _port;
    public GameInfoPacket GameInfo => _gameInfo;
    public bool GameFound => _gameFound;
    public bool UpToDate => _versionValidator.UpToDate;
    public GameVersionValidator VersionValidator => _versionValidator;
    public ClientToMasterConnector Connector => _masterConnector;
    public PlayerPrefabType PlayerPrefabType => _playerPrefabType;
    public bool ConnectedToOwnedRoom => _connectedToOwnedRoom;
    public GameModeInfo ModeInfo => _modeInfo;
    public AllGameModes AllModesInfo => _allModes;
    public int MstUserID => _mstUserId.ID;
    public bool MasterUserIDInitialized => _mstUserId.Initialized;
    public bool IsConnected => _masterConnector.Connection.IsConnected;
    public bool ConnectedToPrivateOrCustom => _connectedToPrivateOrCustom;
    public bool GameIsPublic => _gameInfo.Properties.AsBool("mst.roomIsPublic", false);

    bool _searchInProgress;
    bool _spawning;
    bool _gameFound;
    bool _searchRequestActive;
    bool _joinRequestActive;
    GameInfoPacket _requestedGame;
    IPacketHandler _roomRegisterHandler;

    PlayerPrefabType _playerPrefabType;
    RoomInfo _requestedRoomInfo;
    readonly List<(int, GameInfoPacket)> _ownedRooms = new List<(int, GameInfoPacket)>();
    int _ownedRoomId = _invalidRoomId;
    bool _connectedToOwnedRoom;
    GameModeInfo _modeInfo;
    bool _lostConnection;
    bool _newbie;
    bool _connectedToPrivateOrCustom;

    #endregion

    #region MonoBehaviour

    private void Awake()
    {
        // A duplicate is destroyed and returns before registering its handler, so only the
        // surviving instance listens for RoomRegistered.
        if (Instance == null) Instance = this;
        else
        {
            Destroy(gameObject);
            return;
        }

        DontDestroyOnLoad(gameObject);

        // The handler lives as long as this object and is removed in OnDestroy.
        _roomRegisterHandler = Mst.Connection.RegisterMessageHandler((ushort)ServerPacketType.RoomRegistered, OnRoomRegisteredCallback);
    }
    private void Start()
    {
        SceneManager.sceneLoaded += OnSceneLoaded;
        
        _masterConnector.OnConnectionOpenEvent.AddListener(OnConnectionOpened);
        _masterConnector.OnConnectionCloseEvent.AddListener(OnConnectionClosed);
    }
    private void OnDestroy()
    {
        SceneManager.sceneLoaded -= OnSceneLoaded;
        
        _masterConnector.OnConnectionOpenEvent.RemoveListener(OnConnectionOpened);
        _masterConnector.OnConnectionCloseEvent.RemoveListener(OnConnectionClosed);

        if (_roomRegisterHandler != null) Mst.Connection.RemoveMessageHandler(_roomRegisterHandler);
    }

    void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        Reconnect();
    }
    
    /// <summary>
    /// Does nothing when already connected, when the app is unfocused, while the boot scene is
    /// active, or when the client version is out of date.
    /// </summary>
    public void Reconnect()
    {
        if (Mst.Connection.IsConnected) return;
        if (!Application.isFocused) return;
        if (BootSceneIsActive()) return;
        if (!_versionValidator.UpToDate) return;

        _masterConnector.Reconnect();
    }
    
    void OnConnectionOpened()
    {
        _lostConnection = false;
    }

    void OnConnectionClosed()
    {
        // The search loop reads _lostConnection and idles until OnConnectionOpened clears it.
        _masterConnectionClosed.Raise(true);
        _lostConnection = true;
    }
    #endregion

    #region Public Methods

    public void OnQuitHappened()
    {
        ResetValues();
    }

    void ResetValues()
    {
        Logger.Log($"{_logStart} <color=red>Resetting Values!</color>");
        // Stopping all coroutines ends FindGameRoutine. _ownedRooms, _gameInfo, _address, _port
        // and the connected-to flags are left as they were.
        StopAllCoroutines();
        _searchInProgress = false;
        _gameFound = false;
        _searchRequestActive = false;
        _ownedRoomId = _invalidRoomId;
        _joinRequestActive = false;
        _requestedGame = null;
        _spawning = false;
        _newbie = false;
        _requestedRoomInfo = null;
    }

    public static void FindGame(RoomInfo roomInfo, bool onlyJoin = false)
    {
        Instance.FindGame_internal(roomInfo, onlyJoin);
    }

    void FindGame_internal(RoomInfo roomInfo, bool onlyJoin)
    {
        // Blocks a second search while one is requested or running.
        if (_searchInProgress || _searchRequestActive) return;
        if (!CanUseMatchmaking()) return;

        // Outside the start scene, or when Utils.IsNotClient is false, the request is dropped
        // without touching any flag or raising an event.
        if (Utils.IsNotClient && StartSceneIsActive())
        {
            _requestedRoomInfo = roomInfo;
            _gameFound = false;
            _searchRequestActive = true;
            _serverSearchStarted.Raise(true);
            StartCoroutine(FindGameRoutine(_findGameInterval, onlyJoin));
        }
    }

    bool CanUseMatchmaking()
    {
        void ShowMessage(string msg)
        {
            PlayerNotifier.Instance.AddMessageNotification(msg);
        }

        // An outdated client is refused silently. Every other refusal shows a notification.
        if (!_versionValidator.UpToDate) return false;
        if (!Auth.ExistsAndInitialized)
        {
            ShowMessage("Matchmaking wasn't started. You're not logged in");
            return false;
        }

        // The party checks apply only when the party has more than one player, so a solo player
        // needs only version and login.
        if (PlayerParty.ExistsAndInitialized && PlayerParty.Instance.PlayersCount > 1)
        {
            if (!Mst.Connection.IsConnected)
            {
                ShowMessage("Matchmaking wasn't started. You're not connected");
                return false;
            }

            if (!PlayerParty.Instance.IsHost)
            {
                ShowMessage("Matchmaking wasn't started. You're not host");
                return false;
            }

            if (PlayerParty.Instance.IsSomeoneReconnecting())
            {
                ShowMessage("Matchmaking wasn't started. Someone in party is reconnecting");
                return false;
            }

            if (PlayerParty.Instance.IsSomeoneInGame())
            {
                ShowMessage("Matchmaking wasn't started. Someone in party is still in lobby. Kick them or wait and try again");
                return false;
            }
        }

        return true;
    }

    IEnumerator FindGameRoutine(float interval, bool onlyJoin)
    {
        // Waits half a second before the first matchmaking request.
        yield return Utils.WaitForSeconds(0.5f);

        while (true)
        {
            // While the master connection is lost, the loop keeps waiting without sending
            // requests.
            if (_lostConnection)
            {
                yield return Utils.WaitForSeconds(interval);
                continue;
            }
            if (Utils.IsNotClient && StartSceneIsActive())
            {
                HandleModeRequest(onlyJoin);
            }

            yield return Utils.WaitForSeconds(interval);
            // The exit check runs after each wait, so the loop ends once a game is found or the
            // search request is cleared.
            if (_gameFound || !_searchRequestActive) break;
        }
    }

    bool BootSceneIsActive()
    {
        return (_bootScene == SceneManager.GetActiveScene().name);
    }

    bool StartSceneIsActive()
    {
        return (_startScene == SceneManager.GetActiveScene().name);
    }
    #endregion

    #region Handle Requests

    void HandleModeRequest(bool onlyJoin)
    {
        if (_gameFound) return;
        // When any guard fails, this round is skipped and the loop tries again after the next
        // interval.
        if (_spawning || !Mst.Connection.IsConnected || !_searchRequestActive || _joinRequestActive) return;

        _searchInProgress = true;
        MstProperties filters;
        // Custom rooms may only be joined, never spawned, so a custom request without onlyJoin
        // throws ArgumentException.
        if (_requestedRoomInfo.IsCustom)
        {
            if (!onlyJoin) throw new ArgumentException("[ClientMasterInteractor] onlyJoin is false while requested room is custom!", nameof(onlyJoin));
            filters = _filters.CreateForCustom();
        }
        else
            filters = _filters.CreateFor(_requestedRoomInfo, _gamesToExclude, onlyJoin);

        // The filter's newbie flag is stored so that a room spawned by RequestSpawn carries the
        // same tag.
        _newbie = filters.Has("newbie");

        Mst.Client.Matchmaker.FindOneGame(filters, (GameInfoPacket game, bool waitForPlayers) =>
        {
            // The guards are checked again because state can change while the matchmaker response
            // is pending.
            if (_spawning || !Mst.Connection.IsConnected || !_searchRequestActive || _joinRequestActive) return;

            UpdateOwnedRooms();

            // No game plus waitForPlayers means neither join nor spawn this round.
            if (game == null && waitForPlayers)
            {
                Logger.Log($"{_logStart} Your room still have 0 players. Skipping it.");
                return;
            }

            if (game != null) RequestJoin(game);
            else
            {
                // In join-only mode no room is spawned, and the loop simply queries again next
                // interval.
                if (onlyJoin) return;
                Logger.Log($"{_logStart} No valid sessions found!");
                Logger.Log($"{_logStart} Trying to create your own.");
                RequestSpawn(_requestedRoomInfo);
            }
        });
    }

    void UpdateOwnedRooms()
    {
        // Caps the list: at 5 or more entries the oldest 3 are dropped. For example, 5 ids leave
        // only the 2 newest.
        if (_ownedRooms.Count >= 5) _ownedRooms.RemoveRange(0, 3);
        
    }

    /// <summary>
    /// A linear search over _ownedRooms by room id (Item1).
    /// </summary>
    bool OwnedRoomsContains(int id)
    {
        Logger.Log($"{_logStart} [OwnedRoomsContains]");
        for (int i = 0; i < _ownedRooms.Count; i++)
        {
            Logger.Log($"{_logStart} Comparing owned room id: {_ownedRooms[i].Item1} with {id}");
            if (_ownedRooms[i].Item1 == id)
            {
                return true;
            }
        }
        return false;
    }

    public void RequestJoin(GameInfoPacket game)
    {
        if (_joinRequestActive) return;
        if (!CanUseMatchmaking()) return;
        
        // Without a party the request sends party id -1 and size 1. A reported count of 0 or less
        // is also sent as 1.
        int partySize = 1;
        int partyId = -1;
        if (PlayerParty.ExistsAndInitialized)
        {
            partySize = PlayerParty.Instance.PlayersCount;
            partySize = partySize > 0 ? partySize : 1;
            partyId = PlayerParty.Instance.Id;
        }

        // The payload is semicolon-separated: game id, user id, party id, party size. For example,
        // game 12 solo gives "12;<userId>;-1;1".
        string data = $"{game.Id};{Auth.Instance.UserInfo.id};{partyId};{partySize}";
        IOutgoingMessage message = MessageHelper.Create((ushort)ClientPacketType.InviteJoinRequest, data);
        message.AckRequestId = Mst.Connection.Peer.Id;
        Mst.Connection.SendMessage(message, OnJoinRequestCallback);
        // The flag is set after sending. It blocks further joins and search rounds until
        // OnJoinRequestCallback clears it.
        _joinRequestActive = true;
        _requestedGame = game;
    }

    public void RequestSpawn(RoomInfo requestedRoom)
    {
        if (_spawning) return;
        _spawning = true;

        GameModeInfo modeInfo;

        // With no mode list, a random quick mode is used. With one mode, that mode is used. With
        // several, RandomMode picks one. A non-null list must be non-empty because index 0 is
        // read.
        if (requestedRoom.ModesInfo == null) modeInfo = _allModes.RandomQuick();
        else
        {
            modeInfo = requestedRoom.ModesInfo[0];
            if (requestedRoom.ModesInfo.Count > 1) modeInfo = requestedRoom.RandomMode();
        }

        Logger.Log($"{_logStart} Requesting to spawn room with options:");
        var options = new MstProperties();

        // The mode goes out as its enum name under roomMode, which ConnectTo reads back through
        // TryGetModeByEnumName.
        options.Add("mst.roomMaxPlayers", modeInfo.RequiredPlayers);
        options.Add("mst.roomIsPublic", requestedRoom.IsPublic);
        options.Add("roomMode", modeInfo.Mode.ToString());

        // Ranked rooms are tagged with the player's current rating group name.
        if (modeInfo.Ranked)
        {
            options.Add("ranked");
            string ratingGroupName = _ratingInfo.GetCurrentGroup().Name;
            options.Add("rankGroup", ratingGroupName);
        }
        if (_newbie) options.Add("newbie");
        Logger.Log($"{_logStart} {options}");
        Mst.Client.Spawners.RequestSpawn(options, "International", OnRoomSpawnedCallback);
    }

    void OnRoomSpawnedCallback(SpawnRequestController controller, string error)
    {
        // A reply that arrives after the search was stopped is ignored.
        if (!_searchRequestActive) return;

        var result = string.IsNullOrEmpty(error);
        var log = result ? "empty" : error;
        Logger.Log($"{_logStart} Room spawn response: {log}");

        // On success _spawning stays true until the RoomRegistered message arrives. Only an error
        // clears it, so the loop may try again.
        if (result) return;
        _spawning = false;
    }

    void OnRoomRegisteredCallback(IIncomingMessage response)
    {
        if (!_searchRequestActive) return;

        // The message body is the new room's id. It is added to the owned list without a
        // GameInfoPacket.
        _ownedRoomId = response.AsInt();
        _spawning = false;
        _ownedRooms.Add((_ownedRoomId, null));
        
        Logger.Log($"{_logStart} OnRoomRegisteredCallback; Room id: {_ownedRoomId}; Owned rooms count: {_ownedRooms.Count}");
    }

    void OnJoinRequestCallback(ResponseStatus status, IIncomingMessage response)
    {
        // A null _requestedGame means ResetValues ran after the request was sent, so the reply is
        // discarded.
        if (_requestedGame == null) return;
        _joinRequestActive = false;
        if (status == ResponseStatus.Success && !_gameFound)
        {
            // The server's GameInfoPacket from the reply replaces the one that was requested, and
            // that reply is what ConnectTo uses.
            _requestedGame = response.Deserialize(new GameInfoPacket());
            ConnectTo(_requestedGame, PlayerPrefabType.Player);
            return;
        }
        // Any failure other than NotHandled drops that game id from the owned list.
        if (status != ResponseStatus.NotHandled)
            TryRemoveOwnedRoomWithId(_requestedGame.Id);
    }
    #endregion

    #region Static Methods

    public static void StopSearchRequest()
    {
        Instance.StopSearchRequest_Internal();
    }
    void StopSearchRequest_Internal()
    {
        // Reset happens before the stop event, so listeners see the cleared state.
        ResetValues();
        _serverSearchStopped.Raise(true);
    }

    #endregion

    #region Private Methods

    public void ConnectTo(GameInfoPacket game, PlayerPrefabType spawnType)
    {
        if (_gameFound) return;
        // The address must be "host:port". For example, "host:7777" gives _address "host" and
        // _port 7777. A missing colon or a port outside the ushort range throws.
        var addr = game.Address.Split(':');
        _port = Convert.ToUInt16(addr[1]);
        _address = addr[0];
        _gameInfo = game;
        // The room counts as private or custom when it is not public, or when it carries
        // mst.roomWasPrivate.
        _connectedToPrivateOrCustom = !game.Properties.AsBool("mst.roomIsPublic", false);
        if (game.Properties.Has("mst.roomWasPrivate")) _connectedToPrivateOrCustom = true;
        _connectedToOwnedRoom = OwnedRoomsContains(game.Id);
        _playerPrefabType = spawnType;
        var modeString = game.Properties.AsString("roomMode", "");
        _allModes.TryGetModeByEnumName(modeString, out _modeInfo);
        Logger.Log($"{_logStart} Found Server with Name: " + _gameInfo.Name +
                  $"; Port: {addr[1]}; " +
                  $"Address: {addr[0]}; Online players: {_gameInfo.OnlinePlayers}/{_gameInfo.MaxPlayers}");
        Logger.Log($"{_logStart} Connected to owned room: {_connectedToOwnedRoom}");

        // Setting _gameFound ends FindGameRoutine at its next check and makes later ConnectTo
        // calls no-ops.
        _searchInProgress = false;
        _gameFound = true;
        _serverFound.Raise(true);
    }

    bool TryRemoveOwnedRoomWithId(int id)
    {
        Logger.Log($"{_logStart} [{nameof(TryRemoveOwnedRoomWithId)}] id: {id}");
        for (int i = 0; i < _ownedRooms.Count; i++)
        {
            if (_ownedRooms[i].Item1 == id) 
            {
                _ownedRooms.RemoveAt(i);
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Returns true only when a game is recorded, that game is not public, and it was in the owned
    /// list when ConnectTo ran.
    /// </summary>
    public bool ConnectedToPrivateOwnedRoom()
    {
        if (_gameInfo == null)
            return false;
        if (_gameInfo.Properties.AsBool("mst.roomIsPublic", false))
            return false;
        return _connectedToOwnedRoom;
    }
    #endregion

    const string _logStart = "[ClientMasterInteractor]";
    /// <summary>
    /// Marks "no owned room". ResetValues also sets _ownedRoomId back to this value.
    /// </summary>
    const int _invalidRoomId = -100;
    const float _searchStartDelay = 0.5f;
    string _address;
    ushort _port;
    GameInfoPacket _gameInfo;
}
