/*
 * Requests Multiplay servers through Unity Matchmaker on behalf of room-creation requests. Start
 * signs in to Unity Services anonymously. It then listens either for message code 31014 or for the
 * spawner module's local-server-limit event, depending on the spawn-system arguments. Requests are
 * throttled: after one is accepted, _canRequest stays false until Update has counted
 * _requestDelayS seconds. For each accepted request a ticket is polled once a second. When a
 * server is found, the request's options and peer id are stored under "ip:port", and
 * TryGetInfoForRoom hands that entry out once.
 */
using MasterServerToolkit.MasterServer;
using MasterServerToolkit.Networking;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Unity.Services.Authentication;
using Unity.Services.Core;
using Unity.Services.Matchmaker;
using Unity.Services.Matchmaker.Models;
using UnityEngine;

public class ServerAllocationRequester : MonoBehaviour
{
    [SerializeField] private ServerBehaviour _server;
    [SerializeField] private SpawnersModule _spawnersModule;
    [SerializeField] private float _requestDelayS;
    [SerializeField] private float _ticketTimeoutS;
    /// <summary>
    /// Keyed by the allocated server's "ip:port". An entry stays until TryGetInfoForRoom claims it.
    /// </summary>
    private readonly Dictionary<string, RequestInfo> _roomRequestPairs = new Dictionary<string, RequestInfo>();
    private const string _logStart = "[ServerAllocationRequester]";
    private bool _canRequest = true;
    private float _passedTime;

    #region Unity Event Functions

    private async void Start()
    {
        if (Mst.Args.UseOldSpawnSystem && !Mst.Args.UseMultiplayOnRoomLimit)
        {
            // The requester is needed only when the new spawn system is in use or Multiplay is
            // used on the room limit. Otherwise it removes itself.
            Destroy(this);
            return;
        }

        await UnityServices.InitializeAsync();
        await AuthenticationService.Instance.SignInAnonymouslyAsync();

        if (!Mst.Args.UseOldSpawnSystem)
        {
            // Handlers are registered only after initialization and sign-in finish, so requests
            // that arrive earlier aren't handled by this component.
            _server.RegisterMessageHandler(31014, SpawnRequest);
        }
        else
        {
            _spawnersModule.OnLocalServersLimitReached += SpawnRequest;
        }
    }

    private void OnDestroy()
    {
        _spawnersModule.OnLocalServersLimitReached -= SpawnRequest;
    }

    private void Update()
    {
        // This acts as a cooldown timer: it counts only while a request is blocking new ones, and
        // it reopens the gate after _requestDelayS.
        if (_canRequest)
        {
            return;
        }

        if (_passedTime >= _requestDelayS)
        {
            _passedTime = 0;
            _canRequest = true;
            return;
        }

        _passedTime += Time.deltaTime;
    }

    #endregion

    private void SpawnRequest(IIncomingMessage message)
    {
        if (!_canRequest)
        {
            message.Respond("Request delay active!", ResponseStatus.Failed);
            return;
        }

        // The requester is told the request succeeded before the matchmaker runs. Its answer
        // doesn't reflect whether a server is later found.
        message.Respond("Request created!", ResponseStatus.Success);
        _canRequest = false;
        RequestAllocation(message);
    }

    private async void RequestAllocation(IIncomingMessage message)
    {
        MstProperties options = MstProperties.FromBytes(message.AsBytes());
        IPeer peer = message.Peer;
        Dictionary<string, object> attributes = new Dictionary<string, object>();
        // The matchmaker pool is "Main-Dev" in dev mode. Otherwise it is "Main-" followed by the
        // region argument, so a region R gives "Main-R".
        string pool = "Main-";
        if (Mst.Args.UseDevMode)
        {
            pool += "Dev";
        }
        else
        {
            pool += $"{Mst.Args.Region}";
        }

        // These three values are read here only for the log line. The full options object is what
        // gets stored for the room.
        var roomMode = options.AsString("roomMode", "");
        var isPublic = options.AsBool("mst.roomIsPublic", false);
        var ranked = options.Has("ranked");

        Logger.Log($"{_logStart} Peer {peer.Id} requested room with mode {roomMode}; IsPublic: {isPublic}; Ranked: {ranked}");
        CreateTicketOptions createTicketOptions = new CreateTicketOptions(pool, attributes);
        List<Unity.Services.Matchmaker.Models.Player> players = new List<Unity.Services.Matchmaker.Models.Player>
        {
            new Unity.Services.Matchmaker.Models.Player(AuthenticationService.Instance.PlayerId)
        };

        CreateTicketResponse response = await MatchmakerService.Instance.CreateTicketAsync(players, createTicketOptions);

        // Each cycle is one poll about a second apart, so the loop gives up after _ticketTimeoutS
        // + 5 polls. For example, a 60 s timeout stops after 65 polls if no Found or Timeout
        // status arrives.
        int cycles = 0;
        while (true)
        {
            TicketStatusResponse ticketResponse = await MatchmakerService.Instance.GetTicketAsync(response.Id);
            if (ticketResponse.Type == typeof(MultiplayAssignment))
            {
                MultiplayAssignment assignment = (MultiplayAssignment)ticketResponse.Value;

                if (assignment.Status == MultiplayAssignment.StatusOptions.Timeout)
                {
                    Logger.Log("[ServerAllocationRequester] Ticket status: Timeout!");
                    break;
                }

                if (assignment.Status == MultiplayAssignment.StatusOptions.Found)
                {
                    string serverAddress = $"{assignment.Ip}:{assignment.Port}";
                    RequestInfo info = new RequestInfo()
                    {
                        Options = options,
                        OwnerId = peer.Id
                    };

                    // A later allocation to the same address replaces any unclaimed entry.
                    _roomRequestPairs[serverAddress] = info;
                    Logger.Log($"{_logStart} Created new ownerRoomPair: [{assignment.Ip}:{assignment.Port}-{peer.Id}]");
                    break;
                }
            }

            cycles++;
            if (cycles >= (_ticketTimeoutS + 5))
            {
                break;
            }

            await Task.Delay(1000);
        }
    }

    /// <summary>
    /// A successful lookup removes the entry, so each room's request info can be claimed only once.
    /// The address must match the "ip:port" form used as the key.
    /// </summary>
    public bool TryGetInfoForRoom(string address, out RequestInfo requestInfo)
    {
        requestInfo = null;
        Logger.Log($"[ServerAllocationRequester] Trying to get owner id for {address}");
        if (_roomRequestPairs.ContainsKey(address))
        {
            requestInfo = _roomRequestPairs[address];
            _roomRequestPairs.Remove(address);
            return true;
        }

        return false;
    }

    [Serializable]
    public class RequestInfo
    {
        public MstProperties Options;
        public int OwnerId;
    }
}
