using System.Collections;
using MasterServerToolkit.MasterServer;
using MasterServerToolkit.Utils;
using UnityEngine;

/// <summary>
/// Registers this server as a room with the master. It uses command-line arguments directly, or, in
/// a spawned process, options received from the spawn task.
/// </summary>
public class ServerRegister : MonoBehaviour
{
    [SerializeField]
    private DedicatedServer _server;
    [SerializeField]
    private AllGameModes _allModes;

    private const string _logStart = "[" + nameof(ServerRegister) + "]";

    private const int _minPort = 8100;
    private const int _maxPort = 65355;
    private const float _initialDelay = 0.25f;

    private RoomController _roomController;
    private RoomOptions _roomOptions;

    public RoomController RoomController => _roomController;

    /// <summary>
    /// Reads the controller's options, so this is only usable after a registration has succeeded.
    /// </summary>
    public RoomOptions RoomOptions => _roomController.Options;

    private void Start()
    {
        SetRoomOptions();

        ClientToMasterConnector.Instance.OnConnectionOpenEvent.AddListener(OnConnectedToMaster);

        // The open event may have fired before this subscription, so an already open connection is
        // handled here.
        if (ClientToMasterConnector.Instance.Connection.IsConnected)
            OnConnectedToMaster();
    }

    private void OnDestroy()
    {
        if (ClientToMasterConnector.Instance != null)
            ClientToMasterConnector.Instance.OnConnectionOpenEvent.RemoveListener(OnConnectedToMaster);
    }

    private void SetRoomOptions()
    {
        // Multiplay rooms get only a placeholder name and the IP and port given on the command
        // line.
        if (Mst.Args.MultiplayRoom)
        {
            SetEmptyOptions();
            return;
        }

        _roomOptions = new RoomOptions
        {
            Name = Mst.Args.RoomName
        };

        if (string.IsNullOrEmpty(Mst.Args.RoomName))
            _roomOptions.Name = "Server " + System.Guid.NewGuid().ToString("N").Substring(0, 7);

        _roomOptions.RoomIp = Mst.Args.RoomIp;
        _roomOptions.RoomPort = Utils.FindFreeUDPPort(_minPort, _maxPort);
        _roomOptions.Password = string.Empty;
        _roomOptions.IsPublic = !Mst.Args.RoomIsPrivate;
        // Mirrors IsPublic into the custom properties so it travels along with them.
        _roomOptions.CustomOptions.Add("mst.roomIsPublic", _roomOptions.IsPublic);
        // Default cap. A recognised mode below replaces it with its required player count; an
        // unrecognised mode is still stored but keeps 10.
        _roomOptions.MaxConnections = 10;

        if (!string.IsNullOrEmpty(Mst.Args.RoomMode))
        {
            _roomOptions.CustomOptions.Add("roomMode", Mst.Args.RoomMode);
            if (_allModes.TryGetModeByEnumName(Mst.Args.RoomMode, out GameModeInfo modeInfo))
            {
                // Set the amount of players required to start the game as the max connections
                _roomOptions.MaxConnections = modeInfo.RequiredPlayers;
            }
        }

        // Set extra parameters for ranked games
        if (Mst.Args.RoomIsRanked)
        {
            _roomOptions.CustomOptions.Add("ranked");
            _roomOptions.CustomOptions.Add("rankGroup", Mst.Args.RoomRankGroup);

            // Set how many players to accept to each team
            int teamSize=_roomOptions.MaxConnections/2;
            // Integer halving of the final MaxConnections: 4 gives "2|2", and 5 also gives "2|2".
            // This must stay after the mode sets MaxConnections.
            _roomOptions.CustomOptions.Add("teamsSpots", $"{teamSize}|{teamSize}");
        }

        if (Mst.Args.RoomIsNewbie)
        {
            _roomOptions.CustomOptions.Add("newbie");
        }

        // Mark the room as a spawned process
        _roomOptions.CustomOptions.Add("spawnedProcess");
    }

    private void SetEmptyOptions()
    {
        _roomOptions = new RoomOptions();
        _roomOptions.Name = "_";
        _roomOptions.RoomIp = Mst.Args.RoomIp;
        _roomOptions.RoomPort = Mst.Args.RoomPort;
    }

    private void OnConnectedToMaster()
    {
        // Stopping first keeps a reconnect from running two registrations at once.
        StopAllCoroutines();
        StartCoroutine(Register());
    }

    private IEnumerator Register()
    {
        yield return Utils.WaitForSeconds(_initialDelay);

        _server.RegisterMessageHandlers();

        // If it is a spawned process, we just can register server right away
        if (Mst.Server.Spawners.IsSpawnedProccess && !_server.Started)
        {
            // The spawn-task path is taken only while the server is not yet started. After that, a
            // reconnect re-registers as a plain room with the controller's saved options.
            RegisterSpawnedProcess();
            yield break;
        }
        // Else do we have a room options
        else
        {
            // Trying to get saved options
            if (_roomController != null)
                _roomOptions = _roomController.Options;
        }

        // If we should call Start event, we must force waiting for 1 second
        float waitTime = _server.Started ? 0 : 1;
        yield return Utils.WaitForSeconds(waitTime);

        bool spawnedProcess = !Mst.Args.MultiplayRoom;

        RegisterRoom(spawnedProcess);
    }

    private void RegisterRoom(bool spawnedProcess = false)
    {
        Logger.Log($"{_logStart} [{nameof(RegisterRoom)}]");

        Mst.Server.Rooms.RegisterRoom(_roomOptions, (controller, error) =>
        {
            // On error the previous controller is kept and the server is not started.
            if (!string.IsNullOrEmpty(error))
            {
                Logger.LogError(error);
                return;
            }

            _roomController = controller;

            Logger.Log($"{_logStart} Server was successfully registered!");

            _server.InitRoomController(_roomController);

            // Checking, if we really need it right now
            if (spawnedProcess && !_server.Started)
            {
                _server.StartServer();
            }
        });
    }

    private void RegisterSpawnedProcess()
    {
        Logger.Log($"{_logStart} {nameof(RegisterSpawnedProcess)}");

        // CustomOptions is rebuilt in the callback, so anything SetRoomOptions added there is
        // dropped. Name, IP and port set earlier stay unless the task overrides them.
        Mst.Server.Spawners.RegisterSpawnedProcess(Mst.Args.SpawnTaskId, Mst.Args.SpawnTaskUniqueCode, (taskController, error) =>
        {
            // Nothing is registered, and no retry happens until the next connection-open event.
            if (taskController == null)
            {
                Logger.LogError($"{_logStart} Room server process cannot be registered. The reason is: {error}");
                return;
            }

            // Create options for process that we will spawn
            _roomOptions.CustomOptions = new MstProperties();

            // Then we add this param to ignore all updates
            _roomOptions.CustomOptions.Add("spawnedProcess");

            // Copy custom room options from master
            if (taskController.Options.Has("mst.roomName"))
                _roomOptions.Name = taskController.Options.AsString("mst.roomName");

            if (taskController.Options.Has("mst.roomIsPublic"))
            {
                bool roomIsPublic = taskController.Options.AsBool("mst.roomIsPublic");
                _roomOptions.IsPublic = roomIsPublic;
                _roomOptions.CustomOptions.Add("mst.roomIsPublic", roomIsPublic);
            }

            // Read before the ranked block, which halves it for the team spots.
            if (taskController.Options.Has("mst.roomMaxPlayers"))
                _roomOptions.MaxConnections = taskController.Options.AsShort("mst.roomMaxPlayers");

            if (taskController.Options.Has("mst.roomPassword"))
                _roomOptions.Password = taskController.Options.AsString("mst.roomPassword");

            if (taskController.Options.Has("roomMode"))
                _roomOptions.CustomOptions.Add("roomMode", taskController.Options.AsString("roomMode"));

            if (taskController.Options.Has("roomLevel"))
                _roomOptions.CustomOptions.Add("roomLevel", taskController.Options.AsString("roomLevel"));

            // If game has started
            if (taskController.Options.Has("gameInProgress"))
                _roomOptions.CustomOptions.Add("gameInProgress", false);

            // If mid-game join is on
            if (taskController.Options.Has("midGameJoin"))
                _roomOptions.CustomOptions.Add("midGameJoin", false);
            // If transition into a new match 
            if (taskController.Options.Has("inTransition"))
                _roomOptions.CustomOptions.Add("inTransition", false);

            // Let's set ranked match options
            if (taskController.Options.Has("ranked"))
            {
                _roomOptions.CustomOptions.Add("ranked");
                string rankGroup = taskController.Options.AsString("rankGroup");
                _roomOptions.CustomOptions.Add("rankGroup", rankGroup);
                
                // Set how many players to accept to each team
                int teamSize=_roomOptions.MaxConnections/2;
                _roomOptions.CustomOptions.Add("teamsSpots", $"{teamSize}|{teamSize}");
            }

            // Let's set newbie match options
            if (taskController.Options.Has("newbie"))
            {
                _roomOptions.CustomOptions.Add("newbie");
            }
            // We might need to specify the user id, so we can remember who spawned it
            if (taskController.Options.Has("mst.userId")) // if option specified for server
            {
                _roomOptions.CustomOptions.Add("mst.userId", taskController.Options.AsInt("mst.userId"));
            }

            // Now let's finalize registration of this spawned process
            taskController.FinalizeTask(new MstProperties(), () =>
            {
                // Room registration happens only after the master accepts the finalized task.
                // Passing true lets the callback start the server.
                RegisterRoom(spawnedProcess: true);
            });
        });
    }
}
