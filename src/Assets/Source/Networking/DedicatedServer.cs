/*
 * Runs one dedicated game room. Room options arrive from the master server either before or after
 * InitRoomController; whichever comes second starts the Netcode server on the room port, loads the
 * common room scene and calls Game.Init. Join requests from the master are answered by reserving
 * slots in a join queue that connections and a 15 s timer drain, with one slot held back for the
 * owner until the owner joins or a time limit passes. While no players are connected an inactivity
 * countdown runs and the process quits at the timeout. Room state is written into custom options
 * and pushed back to the master.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Events;

using Unity.Netcode;
using Unity.Netcode.Transports.UTP;

using MasterServerToolkit.MasterServer;
using MasterServerToolkit.Networking;

/// <summary>
/// These attributes guarantee the two components read in Awake; Game and GameVersionValidator are
/// read from the same object but not required here.
/// </summary>
[RequireComponent(typeof(NetworkManager))]
[RequireComponent(typeof(UnityTransport))]
public class DedicatedServer : MonoBehaviour
{
    #region SERIALIZED
    /// <summary>
    /// Loaded by StartServer after a 2 s delay and by Restart with no delay.
    /// </summary>
    [Scene]
    [SerializeField]
    private string _commonRoomScene;

    /// <summary>
    /// Seconds, counted from Start or from a Restart while the owner is absent, after which the
    /// slot held for the owner is released.
    /// </summary>
    [SerializeField]
    private float _ownerJoinTimeLimit;
    #endregion

    /// <summary>
    /// Raised when a join request for a party of more than one is queued.
    /// </summary>
    public event UnityAction PartyJoinRequested;

    private const string _logStart = "[DedicatedServer]";

    /// <summary>
    /// One entry per reserved slot: the requester's master id repeated partySize times. Each player
    /// connection removes the head entry, whatever its id.
    /// </summary>
    private readonly List<int> _joinQueue = new List<int>();

    // Kick system
    private readonly Dictionary<Guid, byte> _kickedIds = new Dictionary<Guid, byte>();

    /// <summary>
    /// Overwritten in Awake from the command-line room timeout.
    /// </summary>
    private float _inactiveTimeout = 240;
    private bool _serverStarted = false;
    /// <summary>
    /// Starts true so the countdown runs from launch until the first client connects.
    /// </summary>
    private bool _inactive = true;
    /// <summary>
    /// -1 means the owner id hasn't been read yet; see RoomOwnerID.
    /// </summary>
    private int _roomOwnerId = -1;

    private NetworkManager _networkManager = null;
    private UnityTransport _transport = null;

    private RoomController _roomController = null;

    /// <summary>
    /// Seconds of inactivity. Zeroed when the room becomes active, and each accepted join request
    /// takes 10 s off it.
    /// </summary>
    private float _passedTime;

    private IPacketHandler _joinRequestHandler;
    private IPacketHandler _refreshProcessesHandler;
    private IPacketHandler _startWihtOptionsHandler;
    private IPacketHandler _destroyRequestHandler;

    private Game _game;

    /// <summary>
    /// Set by CloseRoom and OpenRoom, and reset from gameInProgress after each successful option
    /// push.
    /// </summary>
    private bool _roomClosed = false;
    /// <summary>
    /// Also set when the time limit expires, so true can mean the wait is over rather than that the
    /// owner connected.
    /// </summary>
    private bool _ownerJoined = false;

    private ClientServerInteractor _interactor = null;
    /// <summary>
    /// Options received before a room controller existed; applied in InitRoomController.
    /// </summary>
    private RoomOptions _optionsToSet;

    private GameVersionValidator _versionValidator;

    public bool Started => this._serverStarted;
    public RoomOptions RoomOptions => this._roomController.Options;
    public int JoinQueueCount => this._joinQueue.Count;
    /// <summary>
    /// A missing option counts as private.
    /// </summary>
    public bool RoomIsPublic => this.RoomOptions.CustomOptions.AsBool("mst.roomIsPublic", false);
    public bool RoomIsPrivate => !RoomIsPublic;
    public bool RoomIsPrivateOrCustom
    {
        get
        {
            return RoomIsPrivate || RoomOptions.CustomOptions.Has("mst.roomWasPrivate");
        }
    }

    /// <summary>
    /// Reads the owner id once and caches it; a missing "mst.userId" caches 0. While no options
    /// exist it stays -1 and is read again on the next access.
    /// </summary>
    private int RoomOwnerID
    {
        get
        {
            if (_roomOwnerId == -1 && RoomOptions != null)
            {
                _roomOwnerId = RoomOptions.CustomOptions.AsInt("mst.userId", 0);
            }

            return _roomOwnerId;
        }
    }

    /// <summary>
    /// True in the last 10 s of the inactivity countdown, e.g. timeout 240 and 231 s passed gives 9
    /// ≤ 10, so join requests are refused.
    /// </summary>
    private bool CloseToDestroy => _inactive && (_inactiveTimeout - _passedTime <= 10);

    public bool RoomClosed => _roomClosed;

    private void Awake()
    {
        _inactiveTimeout = Mst.Args.RoomInactiveTimeout;

        _networkManager = GetComponent<NetworkManager>();
        _transport = GetComponent<UnityTransport>();
        _game = GetComponent<Game>();

        _versionValidator = GetComponent<GameVersionValidator>();
    }

    private void Start()
    {
        StartCoroutine(OwnerJoinLimitRoutine(_ownerJoinTimeLimit));
    }

    /// <summary>
    /// Removing first keeps repeated calls from leaving duplicate handlers. Needs Mst.Connection to
    /// exist.
    /// </summary>
    public void RegisterMessageHandlers()
    {
        // No need, but just in case.
        RemoveMessageHandlers();
        _joinRequestHandler = Mst.Connection.RegisterMessageHandler((ushort)MstOpCodes.JoinRoomRequest, HandleJoinRoomRequestMessage);
        _refreshProcessesHandler = Mst.Connection.RegisterMessageHandler((ushort)MstOpCodes.RefreshProcessesMsg, HandleProcessesRefreshMessage);
        _startWihtOptionsHandler = Mst.Connection.RegisterMessageHandler((ushort)MstOpCodes.RemoteCreateRoomForClient, HandleStartRoomWithOptionsMessage);
        _destroyRequestHandler = Mst.Connection.RegisterMessageHandler((ushort)MstOpCodes.RemoteDestroyRoomForClient, HandleDestroyRoomRequestMessage);
    }

    /// <summary>
    /// Detaches interactor events and master handlers so no callbacks reach a destroyed object.
    /// </summary>
    private void OnDestroy()
    {
        ResetValues();
        RemoveMessageHandlers();
    }

    private void RemoveMessageHandlers()
    {
        if (_joinRequestHandler != null)
        {
            Mst.Connection.RemoveMessageHandler(_joinRequestHandler);
        }

        if (_refreshProcessesHandler != null)
        {
            Mst.Connection.RemoveMessageHandler(_refreshProcessesHandler);
        }

        if (_startWihtOptionsHandler != null)
        {
            Mst.Connection.RemoveMessageHandler(_startWihtOptionsHandler);     
        }

        if (_destroyRequestHandler != null)
        {
            Mst.Connection.RemoveMessageHandler(_destroyRequestHandler);
        }
    }

    /// <summary>
    /// Marks the room inactive without zeroing _passedTime, so the countdown resumes from its
    /// current value.
    /// </summary>
    private void ResetValues()
    {
        if (_interactor != null)
        {
            _interactor.ClientConnected -= OnClientConnected;
            _interactor.ClientDisconnected -= OnClientDisconnected;
            _interactor.PlayerKicked -= OnPlayerKicked;
            _interactor = null;
        }

        ClearJoinQueues();
        _inactive = true;
    }

    /// <summary>
    /// The countdown runs only while inactive. At timeout it closes the master connection, shuts
    /// down Netcode, disables itself so this branch runs once, and quits through Utils.W2Frames.
    /// </summary>
    private void Update()
    {
        if (!_inactive)
        {
            return;
        }
        
        if (_passedTime >= _inactiveTimeout)
        {
            Logger.Log($"{_logStart} Inactive time passed!");
            Logger.Log($"QUITTING QUITTING QUITTING {_logStart} QUITTING QUITTING QUITTING");
            Mst.Connection?.Close();
            _networkManager.Shutdown();
            enabled = false;
            Utils.W2Frames(Application.Quit);
            return;
        }

        _passedTime += Time.deltaTime;
    }

    /// <summary>
    /// Binds all IPv4 interfaces on the room port. RoomOptions reads through _roomController, so a
    /// controller with options must be set first.
    /// </summary>
    public void StartServer()
    {
        var ip = "0.0.0.0";

        Logger.Log($"{_logStart} Transport address: {ip}:{RoomOptions.RoomPort}");

        _transport.SetConnectionData(ip, (ushort)RoomOptions.RoomPort);

        _networkManager.StartServer();
        _serverStarted = true;

        StartCoroutine(WaitForSceneLoad(_commonRoomScene));
    }

    /// <summary>
    /// Covers options that arrived before the controller; _serverStarted prevents a second start.
    /// </summary>
    public void InitRoomController(RoomController roomController)
    {
        _roomController = roomController;

        if (_optionsToSet != null && !_serverStarted)
        {
            StartWithOptions(_optionsToSet);
        }
    }
    
    /// <summary>
    /// Stopping all coroutines also cancels a pending scene load and owner timer. Only a
    /// still-absent owner gets a fresh full time limit.
    /// </summary>
    public void Restart()
    {
        ResetValues();

        StopAllCoroutines();
        StartCoroutine(WaitForSceneLoad(_commonRoomScene, 0));

        if (!_ownerJoined)
        {
            StartCoroutine(OwnerJoinLimitRoutine(_ownerJoinTimeLimit));
        }
    }

    /// <summary>
    /// Game.Init runs only once the scene reports loaded.
    /// </summary>
    private IEnumerator WaitForSceneLoad(string levelToLoad, float startDelay = 2)
    {
        yield return Utils.WaitForSeconds(startDelay);

        SceneManager.LoadScene(levelToLoad);

        yield return StartCoroutine(Utils.WaitUntilSceneIsLoadedRoutine(levelToLoad));

        Logger.Log($"{_logStart} Scene {levelToLoad} was loaded.");
        Logger.Log($"{_logStart} Server started.");
        Logger.Log($"{_logStart} Server ip: {_transport.ConnectionData.Address}");
        Logger.Log($"{_logStart} Server port: {_transport.ConnectionData.Port}");
        Logger.Log($"{_logStart} {_roomController.Options}");

        _game.Init();
    }

    /// <summary>
    /// Unsubscribing before subscribing keeps one subscription per handler if called again with the
    /// same interactor. Until this runs, join requests get NotHandled.
    /// </summary>
    public void InitConnectionEvents(ClientServerInteractor interactor)
    {
        _interactor = interactor;
        _interactor.ClientConnected -= OnClientConnected;
        _interactor.ClientConnected += OnClientConnected;

        _interactor.ClientDisconnected -= OnClientDisconnected;
        _interactor.ClientDisconnected += OnClientDisconnected;

        _interactor.PlayerKicked -= OnPlayerKicked;
        _interactor.PlayerKicked += OnPlayerKicked;
    }

    /// <summary>
    /// Any client type marks the room active and zeroes the countdown, but only Player connections
    /// consume a queue slot and report the count to the master.
    /// </summary>
    private void OnClientConnected(ulong clientId, PlayerPrefabType playerType, int totalClients, int totalPlayers)
    {
        if (playerType == PlayerPrefabType.Player)
        {
            if (_joinQueue.Count > 0)
            {
                _joinQueue.RemoveAt(0);
            }

            SendUpdateMessage(RoomOptions.Name, totalPlayers);
        }

        if (_inactive)
        {
            _inactive = false;
            _passedTime = 0;
            Logger.Log($"{_logStart} Connected clients >= 1 --> Room is ACTIVE!");
        }
    }

    /// <summary>
    /// The room goes inactive only when the interactor reports no players left. Update doesn't
    /// advance _passedTime while active, so the countdown starts near zero.
    /// </summary>
    private void OnClientDisconnected(ulong clientId, PlayerPrefabType playerType, int totalClients, int totalPlayers)
    {
        if (playerType == PlayerPrefabType.Player)
        {
            SendUpdateMessage(RoomOptions.Name, totalPlayers);
        }

        if (_interactor.ConnectedPlayers < 1 && !_inactive)
        {
            Logger.Log($"{_logStart} Connected players < 1 --> Room is INACTIVE!");
            _inactive = true;
        }
    }

    /// <summary>
    /// Does nothing without a master connection. Payload is "name:roomId:count", e.g. "Duel
    /// 42:7:3".
    /// </summary>
    public void SendUpdateMessage(string roomName, int playersCount)
    {
        if (!Mst.Connection.IsConnected)
        {
            return;
        }

        string data = $"{roomName}:{_roomController.RoomId}:{playersCount}";

        IOutgoingMessage updateRoomMessage = MessageHelper.Create((ushort)MstOpCodes.UpdateRoom, data);
        Mst.Connection.SendMessage(updateRoomMessage, ServerResponseCallback);
    }

    /// <summary>
    /// Default and Success are both treated as delivered; anything else is only logged.
    /// </summary>
    void ServerResponseCallback(ResponseStatus status, IIncomingMessage response)
    {
        if (status != ResponseStatus.Default && status != ResponseStatus.Success)
        {
            Logger.Log($"{_logStart} Master Server couldn't update room\'s online players counter. " +
            $"Response status: {status}; Response: {response.AsString(string.Empty)}");
        }
    }

    /// <summary>
    /// Setting _ownerJoined here only releases the held slot; it doesn't mean the owner connected.
    /// </summary>
    private IEnumerator OwnerJoinLimitRoutine(float timeLimit)
    {
        yield return Utils.WaitForSeconds(timeLimit);

        Logger.Log($"{_logStart} Room with owner id {RoomOwnerID} Owner join time limit passed!");

        _ownerJoined = true;
    }

    /// <summary>
    /// Expects "masterId;accountId;partyId;partySize". Extra fields are ignored. Fewer than four
    /// fields, a non-integer in fields 0, 2 or 3, or a party size below 1 get Failed with an empty
    /// body.
    /// </summary>
    private void HandleJoinRoomRequestMessage(IIncomingMessage message)
    {
        ResponseStatus status = ResponseStatus.Success;

        string result = "can";

        string[] msg = message.AsString().Split(';');

        if (msg.Length < 4
            || !int.TryParse(msg[0], out int playerMstId)
            || !int.TryParse(msg[2], out int partyId)
            || !int.TryParse(msg[3], out int partySize)
            || partySize < 1)
        {
            message.Respond(string.Empty, ResponseStatus.Failed);
            Logger.Log($"{_logStart} Room with owner id {RoomOwnerID}; Malformed join request. It can not be joined.");
            return;
        }

        string playerXsollaId = msg[1];

        Logger.Log($"{_logStart} Room with owner id {RoomOwnerID}; " +
            $"Handling Player mstId {playerMstId} join request; XsollaId: {playerXsollaId}; PartyId: {partyId}; PartySize: {partySize}; " +
            $"Join queue: {_joinQueue.Count}; UpToDate: {_versionValidator.UpToDate}");

        // Until InitConnectionEvents has run and team A exists, requests get NotHandled with the
        // player id.
        if (_interactor == null || _interactor.TeamA == null)
        {
            result = "can not";
            status = ResponseStatus.NotHandled;
            message.Respond(playerMstId.ToString(), status);
            Logger.Log($"{_logStart} Room is initializing. It can not be joined.");
            return;
        }

        bool mgj = RoomOptions.CustomOptions.AsBool("midGameJoin", false);

        // Reserves partySize slots and delays shutdown by 10 s (bounded to 0..timeout). After 15 s
        // it removes up to partySize copies of this id; copies already consumed by connections
        // make Remove return false, e.g. [5,5,5] drained to [5] loses only the last 5.
        void AddToQueue(int playerId, int partyId, int partySize)
        {
            _passedTime = Mathf.Clamp(_passedTime - 10, 0, _inactiveTimeout);
            var targetQueue = _joinQueue;
            var targetId = playerId;
            string queueType = "Default";

            for (int i = 0; i < partySize; i++)
            {
                targetQueue.Add(targetId);
            }

            Logger.Log($"{_logStart} {partySize} players added to {queueType} join queue; inactive passed time: {_passedTime}");

            Utils.WaitAndPerform(15f, () =>
            {
                for (int i = 0; i < partySize; i++)
                {
                    targetQueue.Remove(targetId);
                }
            });

            if (partySize > 1)
            {
                PartyJoinRequested?.Invoke();
            }
        }

        // Responds with the player id and whichever status the checks left, then logs team spots
        // from both teams.
        void Reply()
        {
            message.Respond(playerMstId.ToString(), status);
            Logger.Log($"{_logStart} Responding to Player mstId {playerMstId}. " +
            $"Room with owner id {RoomOwnerID} has {_interactor.ConnectedPlayers} players. Teams spots: {_interactor.TeamA.FreeSpots}|{_interactor.TeamB.FreeSpots}; " +
            $"Closed: {_roomClosed}; " +
            $"MidGameJoin: {mgj}; UpToDate: {_versionValidator.UpToDate} It {result} be joined.");
        }

        // Game must be started and mid game join must be false.
        var cantBeJoined = _roomClosed && !mgj;
        // A room already at the mode's required player count refuses every request.
        var hasRequiredPlayers = _interactor.ConnectedPlayers >= _game.ModeTemplate.ModeInfo.RequiredPlayers;
        // Spots not yet taken or reserved, e.g. 8 required, 3 connected and 2 queued gives 3.
        var teamsFreeSpots = _game.ModeTemplate.ModeInfo.RequiredPlayers - _interactor.ConnectedPlayers - JoinQueueCount;

        // While the owner is awaited, one spot is withheld from everyone else: 3 becomes 2, so
        // another party of 3 is refused but the owner's party of 3 fits.
        if (!_ownerJoined && playerMstId != RoomOwnerID)
        {
            teamsFreeSpots--;
        }

        var teamsAreFull = teamsFreeSpots < partySize;

        Logger.Log($"{_logStart} ConnectedPlayers: {_interactor.ConnectedPlayers}; RequiredPlayers: {_game.ModeTemplate.ModeInfo.RequiredPlayers}; FreeSpaces: {teamsFreeSpots}");

        // Any one condition refuses; an outdated server version refuses every request.
        if (CloseToDestroy || cantBeJoined || hasRequiredPlayers || teamsAreFull || !_versionValidator.UpToDate)
        {
            result = "can not";
            status = ResponseStatus.Failed;
        }
        else
        {
            // Runs only after someone has been kicked. An account id that isn't a GUID skips the
            // check.
            if (_kickedIds.Count > 0)
            {
                Logger.Log($"[DedicatedServer] Checking kicked ids");
                Logger.Log($"[DedicatedServer] Trying to parse player xsolla id: {playerXsollaId}");
                if (Guid.TryParse(playerXsollaId, out var parsedId))
                {
                    Logger.Log($"[DedicatedServer] xsolla id parsed successfully");
                    if (_kickedIds.ContainsKey(parsedId))
                    {
                        Logger.Log($"[DedicatedServer] xsolla id was found in kicked ids!");
                        result = "can not";
                        status = ResponseStatus.Failed;
                        Reply();
                        return;
                    }
                }
            }
            // The owner's first accepted request ends the wait and reserves like any other
            // request.
            if (!_ownerJoined && playerMstId == RoomOwnerID)
            {
                Logger.Log($"{_logStart} Room with owner id {RoomOwnerID}; Owner joined!");
                _ownerJoined = true;
                AddToQueue(playerMstId, partyId, partySize);

                Reply();
                return;
            }

            AddToQueue(playerMstId, partyId, partySize);
        }

        Reply();
    }

    /// <summary>
    /// Responds with an empty success only when a controller exists and the room has
    /// "spawnedProcess"; otherwise no response is sent.
    /// </summary>
    private void HandleProcessesRefreshMessage(IIncomingMessage message)
    {
        if (_roomController != null)
        {
            if (RoomOptions.CustomOptions.Has("spawnedProcess"))
            {
                message.Respond(new byte[0], ResponseStatus.Success);
            }
        }
    }

    /// <summary>
    /// A second early message replaces the pending options.
    /// </summary>
    private void HandleStartRoomWithOptionsMessage(IIncomingMessage message)
    {
        var options = message.Deserialize(new RoomOptions());

        if (_roomController != null)
        {
            StartWithOptions(options);
        }
        else
        {
            _optionsToSet = options;
        }
    }

    /// <summary>
    /// Saves locally without a master request. StartServer then reads the port from these options
    /// through the controller.
    /// </summary>
    private void StartWithOptions(RoomOptions options)
    {
        _roomController.SaveOptionsWithoutRequest(options);
        StartServer();
    }

    /// <summary>
    /// Quits directly, without the connection close and Netcode shutdown that the inactivity path
    /// does first.
    /// </summary>
    private void HandleDestroyRoomRequestMessage(IIncomingMessage message)
    {
        Logger.Log($"{_logStart} Received destroy request from master!");
        Logger.Log($"QUITTING QUITTING QUITTING {_logStart} QUITTING QUITTING QUITTING");
        Application.Quit();
    }

    private void ClearJoinQueues()
    {
        _joinQueue.Clear();
    }

    #region ROOM_OPTIONS
    /// <summary>
    /// Does nothing until a game mode and its interactor exist. With no picked map the name is null
    /// and roomLevel keeps its old value.
    /// </summary>
    public void CloseRoom(bool save)
    {
        if (_roomClosed)
        {
            return;
        }

        if (_game.GameMode == null)
        {
            return;
        }

        if (_game.GameMode.ClientServerInteractor == null)
        {
            return;
        }

        _roomClosed = true;

        string registeredMap = _game.GameMode.ClientServerInteractor.MapVotingServer.PickedMap?.SceneName;

        // Pending reservations are dropped 5 s later, unless the room was reopened by then.
        Utils.WaitAndPerform(5, () =>
        {
            if (_roomClosed)
            {
                ClearJoinQueues();
            }
        });

        UpdateRoomState(true, registeredMap, save);
    }

    /// <summary>
    /// Writes back the stored level, so roomLevel is unchanged.
    /// </summary>
    public void OpenRoom(bool save)
    {
        if (!_roomClosed)
        {
            return;
        }

        _roomClosed = false;

        string registeredMap = RoomOptions.CustomOptions.AsString("roomLevel", "");

        UpdateRoomState(false, registeredMap, save);
    }

    /// <summary>
    /// Pushes only when save is true; otherwise the flag goes out with the next push.
    /// </summary>
    public void UpdateInTransitionState(bool state, bool save)
    {
        Logger.Log($"{_logStart} In UpdateInTransitionState; State is {state}");
        RoomOptions.CustomOptions.Set("inTransition", state);

        if (save)
        {
            PushRoomOptions();
        }
    }

    /// <summary>
    /// Ignored unless the current mode supports mid-game joins. The join handler reads this option
    /// locally at once, but it reaches the master only with a later push.
    /// </summary>
    public void UpdateMidGameJoinState(bool state)
    {
        if (_game.GameMode == null)
        {
            return;
        }

        if (!_game.GameMode.ModeInfo.MidGameJoin)
        {
            return;
        }

        Logger.Log($"{_logStart} In UpdateMidGameJoinState; State is {state}");
        RoomOptions.CustomOptions.Set("midGameJoin", state);
    }

    /// <summary>
    /// Updates public available options
    /// </summary>
    /// <param name="state"></param>
    /// <param name="roomLevel"></param>
    private void UpdateRoomState(bool state, string roomLevel, bool save)
    {
        Logger.Log($"{_logStart} In UpdateRoomState; gameInProgress is {state}; roomLevel is {roomLevel}");

        // RoomUpdateOptionsSuccessCallback copies this value back into _roomClosed.
        RoomOptions.CustomOptions.Set("gameInProgress", state);

        // An empty level leaves the previous value.
        if (!string.IsNullOrEmpty(roomLevel))
        {
            RoomOptions.CustomOptions.Set("roomLevel", roomLevel);
        }
        if (save)
        {
            PushRoomOptions();
        }
    }

    /// <summary>
    /// Stored as "A|B", e.g. "2|3", and always pushed.
    /// </summary>
    public void UpdateTeamsSpots(Team teamA, Team teamB)
    {
        Logger.Log($"{_logStart} In {nameof(UpdateTeamsSpots)}; Team A Spots: {teamA.FreeSpots}; Team B Spots: {teamB.FreeSpots}");

        RoomOptions.CustomOptions.Set("teamsSpots", $"{teamA.FreeSpots}|{teamB.FreeSpots}");

        PushRoomOptions();
    }

    /// <summary>
    /// Skipped without a master connection; nothing retries it later.
    /// </summary>
    public void PushRoomOptions()
    {
        if (!Mst.Connection.IsConnected)
        {
            return;
        }

        _roomController.SaveOptions(RoomOptions, RoomUpdateOptionsSuccessCallback);
    }

    /// <summary>
    /// A failed save retries immediately while connected. A success re-derives _roomClosed from the
    /// confirmed gameInProgress.
    /// </summary>
    void RoomUpdateOptionsSuccessCallback(bool isSuccessful, string error)
    {
        if (!isSuccessful)
        {
            Logger.Log($"{_logStart} Error occured while updating room options. {error}");
            if (Mst.Connection.IsConnected)
            {
                PushRoomOptions();
            }
            return;
        }

        var gameInProgress = RoomOptions.CustomOptions.AsBool("gameInProgress", false);
        var mgj = RoomOptions.CustomOptions.AsBool("midGameJoin", false);
        var roomLevel = RoomOptions.CustomOptions.AsString("roomLevel", "");
        var inTransition = RoomOptions.CustomOptions.AsBool("inTransition", false);
        var userId = RoomOptions.CustomOptions.AsInt("mst.userId", 0);

        var miscInfo = RoomOptions.CustomOptions.AsString("teamsSpots", "");

        Logger.Log($"{_logStart} Room with controller id {_roomController.RoomId} updated!");
        Logger.Log($"{_logStart} USER_ID is {userId}; GAME_IN_PROGRESS is {gameInProgress}; MID_GAME_JOIN is {mgj}; ROOM_LEVEL is {roomLevel}; IN_TRANSITION is {inTransition}; TEAMS_SPOTS {miscInfo}");

        _roomClosed = gameInProgress;
    }
    #endregion

    /// <summary>
    /// Only keys are checked; the byte is always 1. Kicks survive Restart because ResetValues
    /// doesn't clear them. A non-GUID account id isn't recorded.
    /// </summary>
    private void OnPlayerKicked(NetworkPlayer player)
    {
        if (Guid.TryParse(player.XsollaID, out var parsedId))
        {
            Logger.Log($"{_logStart} Player {player.OwnerClientId} was kicked by mod. Saving his xsolla id: {parsedId}");
            _kickedIds[parsedId] = 1;
        }
    }
}
