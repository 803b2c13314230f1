/*
 * Keeps the client's copy of its party on the master server as a singleton that persists across
 * scene loads. Party init starts only when the client is connected, logged in, and in the party
 * scene. A sync message then fills in the party packet, id and host and raises events. If the
 * client reconnects to the same master address, it resyncs using the previous party id and user
 * id. When the GUID has changed and the party has several members, it sends back the whole cached
 * packet instead. Party actions are relayed to the master with the party id attached.
 */
using System.Collections.Generic;
using MasterServerToolkit.MasterServer;
using MasterServerToolkit.Networking;
using MasterServerToolkit.Utils;
using NaughtyAttributes;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class PlayerParty : MonoBehaviour
{
    [Scene] [SerializeField] private string _bootScene;
    [Scene] [SerializeField] private string _partyScene;
    [SerializeField] private MstUserID _mstUserId;
    [SerializeField] private MstUserXsolla _mstUserXsolla;
    [SerializeField] private GameEvent _partyIdChanged;
    [SerializeField] private GameEvent _partyHostChanged;
    [SerializeField] private GameEvent _partySynced;
    [SerializeField] private GameEvent _partySceneLoaded;

    private const string _logStart = "[PlayerParty]";

    private PartyInfoPacket _partyInfoPacket;
    private IPacketHandler _syncHandler;
    private bool _mstXsollaLoginHappened;
    /// <summary>
    /// Master address that the last sync came from. A resync is tried only while the current
    /// connection's IP still matches it, and setting it to empty forces a fresh init.
    /// </summary>
    private string _mstIpSyncedWith;

    /// <summary>
    /// _lastId survives disconnects, while Id goes back to -1. It supplies the party id to ask for
    /// on a resync.
    /// </summary>
    private int _lastId = -1;
    private int _id = -1;
    /// <summary>
    /// Previous and current user ids and GUIDs from the user-id component. RequestResync treats a
    /// changed GUID as a reboot and sends the previous user id so the old member can be matched.
    /// </summary>
    private int _lastMstUserId = -1;
    private int _curMstUserId = -1;
    private string _lastMstGUID = "-1";
    private string _curMstGUID = "-1";
    private PartyPeerInfoPacket _host;
    private PacketHandler _gameFoundMsgHandler;
    private PacketHandler _removedNotificationHandler;

    private NetworkStarter _networkStarter;

    public static PlayerParty Instance { get; private set; }

    public static bool ExistsAndInitialized
    {
        get
        {
            return Instance != null && Instance.Initialized;
        }
    }

    private bool Connected => Mst.Connection.IsConnected;

    private bool PartySceneActive => SceneManager.GetActiveScene().name == _partyScene;

    private bool ReadyToSync => Connected && _mstXsollaLoginHappened && PartySceneActive;

    private bool ResyncPossible => _mstIpSyncedWith == Mst.Connection.ConnectionIp;

    /// <summary>
    /// Id is -1 until a sync arrives, and it is set back to -1 on disconnect, logout or removal.
    /// </summary>
    public bool Initialized => Id != -1;

    public int Id
    {
        get => _id;
        set
        {
            // The event is raised only on a real change, so a repeated sync with the same id stays
            // silent.
            if (_id == value)
                return;

            _id = value;
            _partyIdChanged.Raise();
        }
    }

    public PartyPeerInfoPacket Host
    {
        get => _host;
        set
        {
            if (_host == value)
                return;

            _host = value;
            _partyHostChanged.Raise();
        }
    }

    /// <summary>
    /// Compares the current user id with the host packet's Id. Host status therefore depends on the
    /// user-id component's value matching the id inside the party packet.
    /// </summary>
    public bool IsHost => _curMstUserId != -1 && Host != null && _curMstUserId == Host.Id;

    /// <summary>
    /// These four members read the last synced packet, so they need at least one sync to have
    /// happened. Before that, _partyInfoPacket is null.
    /// </summary>
    public IReadOnlyList<PartyPeerInfoPacket> Players => _partyInfoPacket.PeerPackets.AsReadOnly();

    public int PlayersCount => _partyInfoPacket.PeerPackets.Count;

    public bool Matchmaking => _partyInfoPacket.Matchmaking == 1;

    /// <summary>
    /// The party counts as full at exactly five members.
    /// </summary>
    public bool IsFull => _partyInfoPacket.PeerPackets.Count == 5;

    public int LastId => _lastId;

    private void Awake()
    {
        // Only the first instance survives scene loads. Duplicates destroy themselves before
        // subscribing, so the handlers are registered only once.
        if (Instance == null)
        {
            Instance = this;
            DontDestroyOnLoad(gameObject);
        }
        else if (Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        // Client events
        Mst.Connection.OnConnectionOpenEvent += OnConnectionOpened;
        Mst.Connection.OnConnectionCloseEvent += OnConnectionClosed;

        // Handlers
        _syncHandler = Mst.Connection.RegisterMessageHandler(123, OnPartySyncHappened);
        _mstUserId.MstUserIdChanged += OnMstUserIdChanged;
        _mstUserXsolla.MstXsollaLoginHappened += OnMstXsollaLoginHappened;
        Auth.Instance.LogoutHappened += OnLogoutHappened;
        _gameFoundMsgHandler = new PacketHandler(129, HandlePartyGameFoundMsg);
        Mst.Connection.RegisterMessageHandler(_gameFoundMsgHandler);
        _removedNotificationHandler = new PacketHandler(132, HandleRemovedNotificationMsg);
        Mst.Connection.RegisterMessageHandler(_removedNotificationHandler);
    }

    private void Start()
    {
        // HandlePartyGameFoundMsg, ConnectingToGame and the other paths that read _networkStarter
        // need Start to have run first.
        _networkStarter = NetworkManager.Singleton.GetComponent<NetworkStarter>();
        SceneManager.sceneLoaded += OnSceneLoaded;
    }

    private void OnDestroy()
    {
        Mst.Connection.OnConnectionOpenEvent -= OnConnectionOpened;
        Mst.Connection.OnConnectionCloseEvent -= OnConnectionClosed;
        Auth.Instance.LogoutHappened -= OnLogoutHappened;
        SceneManager.sceneLoaded -= OnSceneLoaded;
        _mstUserId.MstUserIdChanged -= OnMstUserIdChanged;
        _mstUserXsolla.MstXsollaLoginHappened -= OnMstXsollaLoginHappened;

        if (_gameFoundMsgHandler != null)
            Mst.Connection.RemoveMessageHandler(_gameFoundMsgHandler);
    }

    private void OnConnectionOpened()
    {
        Logger.Log($"{_logStart} [OnConnectionOpened]");

        // Reconnecting to a different address drops the stored user ids and GUIDs. On the same
        // address they are kept for RequestResync.
        if (!ResyncPossible)
        {
            _lastMstUserId = -1;
            _curMstUserId = -1;
            _lastMstGUID = "-1";
            _curMstGUID = "-1";
        }
    }

    private void OnConnectionClosed()
    {
        Logger.Log($"{_logStart} [OnConnectionClosed]");

        // The host check runs before Id is reset, because Initialized depends on Id.
        if (Initialized && IsHost)
        {
            ClientMasterInteractor.StopSearchRequest();
        }

        _mstXsollaLoginHappened = false;
        // _lastId is left alone, so a later reconnect to the same master can resync.
        Id = -1;
    }

    private void OnLogoutHappened()
    {
        Logger.Log($"{_logStart} [OnLogoutHappened]");
        _mstXsollaLoginHappened = false;
        Id = -1;
    }

    private void OnMstXsollaLoginHappened()
    {
        Logger.Log($"{_logStart} [OnMstXsollaLoginHappened]");
        _mstXsollaLoginHappened = true;
        // Login is one of the three ReadyToSync conditions, and a party scene load is the other
        // trigger, so init starts on whichever of the two happens last.
        RequestPartyInit();
    }

    private void OnMstUserIdChanged(int id)
    {
        Logger.Log($"{_logStart} [OnMstUserIdChanged]");

        // Moves the current values into the last values before storing the new ones. After a
        // reconnect, this pair gives the old user id and shows whether the GUID changed.
        _lastMstGUID = _curMstGUID;
        _curMstGUID = _mstUserId.GUID;
        _lastMstUserId = _curMstUserId;
        _curMstUserId = id;
    }

    private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        Logger.Log($"{_logStart} Scene {scene.name} is loaded! Active scene: {SceneManager.GetActiveScene().name}");

        // Loading the boot scene while in a party and connected drops the master connection, and
        // the method stops there.
        if (scene.name == _bootScene && Initialized && Connected)
        {
            ClientToMasterConnector.Instance.Disconnect();
            return;
        }

        if (scene.name == _partyScene)
        {
            _partySceneLoaded.Raise();
            RequestPartyInit();
        }
    }

    private void RequestPartyInit()
    {
        Logger.Log($"{_logStart} [{nameof(RequestPartyInit)}] Initialized: {Initialized}; Ready to sync: {ReadyToSync}");
        Logger.Log($"{_logStart} [{nameof(RequestPartyInit)}] Resync possible: {ResyncPossible}; " +
        $"_lastId: {_lastId}; _lastMstUserId: {_lastMstUserId}");

        // Already in a party, so there is nothing to request.
        if (Initialized)
            return;

        if (ReadyToSync)
        {
            // On the same master address, a resync is sent only if both the previous user id and
            // the previous party id are known. Otherwise nothing is sent and the client stays
            // uninitialized. On a different address, a bare 124 message is sent instead.
            if (ResyncPossible)
            {
                if (_lastMstUserId != -1 && _lastId != -1)
                    RequestResync();
            }
            else
            {
                Mst.Connection.SendMessage(124);
            }
        }
    }

    private void RequestResync()
    {
        Logger.Log($"{_logStart} [RequestResync]");

        // A changed GUID takes the full-packet path only when a party packet is cached and it has
        // more than one member. A solo player takes the ordinary path.
        bool rebootHappened = _lastMstGUID != _curMstGUID;
        bool needRebootResync = _partyInfoPacket != null && PlayersCount > 1;
        Logger.Log($"{_logStart} Reboot happened: {rebootHappened}; needRebootResync: {needRebootResync}");

        if (!rebootHappened || !needRebootResync)
        {
            // Example: party 42, old user id 7, not connecting and in game gives "42;7;0;1".
            string data = $"{_lastId};{_lastMstUserId};{ConnectingToGame()};{InGame()}";
            IOutgoingMessage msg = MessageHelper.Create(125, data);
            msg.AckRequestId = Mst.Connection.Peer.Id;
            Mst.Connection.SendMessage(msg, ResyncCallback);
        }
        else
        {
            Logger.Log($"{_logStart} <color=red>MASTER REBOOT RESYNC</color>!");
            byte[] msgBytes = CreateRebootResyncMsg();
            IOutgoingMessage msg = MessageHelper.Create(126, msgBytes);
            msg.AckRequestId = Mst.Connection.Peer.Id;
            Mst.Connection.SendMessage(msg, RebootResyncCallback);
        }
    }

    private void ResyncCallback(ResponseStatus status, IIncomingMessage response)
    {
        Logger.Log($"{_logStart} [{nameof(ResyncCallback)}] Response status: {status}");

        if (status == ResponseStatus.Success)
            return;

        // A failed reply clears the synced address, so the retry in RequestPartyInit takes the
        // fresh-init path instead of resyncing again.
        _mstIpSyncedWith = string.Empty;
        RequestPartyInit();
    }

    private void RebootResyncCallback(ResponseStatus status, IIncomingMessage response)
    {
        Logger.Log($"{_logStart} [{nameof(RebootResyncCallback)}] Response status: {status}");

        if (status == ResponseStatus.Success)
            return;

        _mstIpSyncedWith = string.Empty;
        RequestPartyInit();
    }

    private byte[] CreateRebootResyncMsg()
    {
        Logger.Log($"{_logStart} Reboot resync msg: {_partyInfoPacket}");
        // Adds the old user id and the current game flags to the cached packet's properties, then
        // serializes the whole packet, including its member list.
        _partyInfoPacket.Properties.Add("OldSenderId", _lastMstUserId);
        _partyInfoPacket.Properties.Add("ConnectingToGame", ConnectingToGame());
        _partyInfoPacket.Properties.Add("InGame", InGame());
        return _partyInfoPacket.ToBytes();
    }

    private void OnPartySyncHappened(IIncomingMessage msg)
    {
        // Setting the backing field skips the change event. If the new packet flags no host, Host
        // stays null without an event.
        _host = null;
        _partyInfoPacket = msg.Deserialize(new PartyInfoPacket());
        Logger.Log($"{_logStart} [{nameof(OnPartySyncHappened)}] Data: {_partyInfoPacket}");

        Id = _partyInfoPacket.Id;
        // Saved for resync, because Id returns to -1 on disconnect while this value stays.
        _lastId = Id;

        for (int i = 0; i < _partyInfoPacket.PeerPackets.Count; i++)
        {
            PartyPeerInfoPacket packet = _partyInfoPacket.PeerPackets[i];

            // The first member flagged as host is used, and the loop stops there.
            if (packet.IsHost == 1)
            {
                Host = packet;
                break;
            }
        }

        // A non-host always stops searching. The host stops only when the packet's
        // CompositionChanged property is 1, which defaults to 0 when the property is absent.
        if (!IsHost)
        {
            ClientMasterInteractor.StopSearchRequest();
        }
        else if (_partyInfoPacket.Properties.AsByte("CompositionChanged", 0) == 1)
        {
            ClientMasterInteractor.StopSearchRequest();
        }

        // Records this address so that a reconnect to it can resync.
        _mstIpSyncedWith = Mst.Connection.ConnectionIp;
        _partySynced.Raise();
    }

    public bool IsSomeoneReconnecting()
    {
        if (_partyInfoPacket != null)
        {
            for (int i = 0; i < _partyInfoPacket.PeerPackets.Count; i++)
            {
                if (_partyInfoPacket.PeerPackets[i].Reconnecting == 1)
                    return true;
            }
        }

        return false;
    }

    public bool IsSomeoneInGame() 
    {
        if (_partyInfoPacket != null)
        {
            for (int i = 0; i < _partyInfoPacket.PeerPackets.Count; i++)
            {
                if (_partyInfoPacket.PeerPackets[i].InGame == 1)
                    return true;
            }
        }

        return false;
    }

    public void OnMatchmakingStarted()
    {
        if (!Initialized)
            return;

        if (!IsHost)
            return;

        if (!Mst.Connection.IsConnected)
            return;

        // Matchmaking start and stop carry only the party id and share the same guards:
        // initialized, host and connected.
        Mst.Connection.SendMessage(127, Id);
    }

    public void OnMatchmakingStopped()
    {
        if (!Initialized)
            return;

        if (!IsHost)
            return;

        if (!Mst.Connection.IsConnected)
            return;

        Mst.Connection.SendMessage(128, Id);
    }

    public void OnGameFound()
    {
        if (!Initialized)
            return;

        // A solo party sends nothing. Only the host of a larger party forwards the found game,
        // tagged with the party id.
        if (PlayersCount == 1)
            return;

        if (!IsHost)
            return;

        if (!Mst.Connection.IsConnected)
            return;

        GameInfoPacket info = ClientMasterInteractor.Instance.GameInfo;
        info.Properties.Add("PartyId", Id);
        Mst.Connection.SendMessage(129, info);
    }

    private void HandlePartyGameFoundMsg(IIncomingMessage message)
    {
        if (!Initialized)
            return;

        // The message is ignored while a connection is in progress, when already a client, or when
        // disconnected. In those cases no response is sent, since Success is returned only after
        // ConnectTo is called.
        if (_networkStarter.ConnectionInProgress == true)
            return;

        if (Utils.IsClient)
            return;

        if (!Mst.Connection.IsConnected)
            return;

        GameInfoPacket data = message.Deserialize(new GameInfoPacket());

        ClientMasterInteractor.Instance.ConnectTo(data, PlayerPrefabType.Player);

        message.Respond(ResponseStatus.Success);
    }

    public void OnConnectedToGame()
    {
        if (!Initialized)
            return;

        // Unlike the matchmaking messages, these have no host check. Any member of a party larger
        // than one sends them with the party id.
        if (PlayersCount == 1)
            return;

        if (!Mst.Connection.IsConnected)
            return;

        Mst.Connection.SendMessage(130, Id);
    }

    public void OnQuitGame()
    {
        if (!Initialized)
            return;

        if (PlayersCount == 1)
            return;

        if (!Mst.Connection.IsConnected)
            return;

        Mst.Connection.SendMessage(131, Id);
    }

    private byte ConnectingToGame()
    {
        // Both flags follow the packet convention of 1 for true and 0 for false.
        return (byte)(_networkStarter.ConnectionInProgress == true ? 1 : 0);
    }

    private byte InGame()
    {
        return (byte)(Utils.IsClient == true ? 1 : 0);
    }

    private void HandleRemovedNotificationMsg(IIncomingMessage message)
    {
        // The host check runs before Id is reset, since Initialized would be false afterwards.
        // Clearing the synced address sends RequestPartyInit down the fresh-init path.
        if (Initialized && IsHost)
        {
            ClientMasterInteractor.StopSearchRequest();
        }

        Id = -1;
        _mstIpSyncedWith = string.Empty;
        RequestPartyInit();
    }

    public void Kick(int targetId)
    {
        if (!Initialized || !IsHost)
            return;

        if (!Mst.Connection.IsConnected)
            return;

        // Example: party 42 kicking member 9 sends "42;9".
        string data = $"{Id};{targetId}";
        Mst.Connection.SendMessage(133, data);
    }

    public void Leave()
    {
        if (!Initialized)
            return;

        if (!Mst.Connection.IsConnected)
            return;

        Mst.Connection.SendMessage(134, Id);
    }
}
