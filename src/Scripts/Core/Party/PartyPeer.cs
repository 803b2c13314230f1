/*
 * Wraps a networking peer as a party member, or stands in for a member with no live connection
 * when built from an id, flags and a nickname. Id and Nickname read through to the peer while one
 * exists and otherwise fall back to the values cached at construction. The peer-backed
 * constructors subscribe to the peer's nickname and disconnect events and re-raise them as this
 * object's own events. Dispose is what unsubscribes them.
 */
using MasterServerToolkit.Networking;
using UnityEngine.Events;

public class PartyPeer
{
    public event UnityAction<PartyPeer> NicknameChanged;
    public event UnityAction<PartyPeer, bool> Disconnected;

    private readonly int _id = -1;
    private readonly IPeer _peer;

    private bool _reconnecting;
    private bool _rebootHappened;

    private string _nickname;
    private bool _isHost;

    public IPeer Peer => _peer;

    /// <summary>
    /// Uses the live peer's id when there is one; _id is the copy that the peer-less constructor
    /// relies on.
    /// </summary>
    public int Id => _peer == null ? _id : _peer.Id;

    public string Nickname
    {
        get => _peer == null ? _nickname : _peer.Nickname;
        set
        {
            if (_peer != null)
                _peer.Nickname = value;

            _nickname = value;
        }
    }

    /// <summary>
    /// Write-only. With no peer the value is simply dropped, because nothing stores it locally.
    /// </summary>
    public int CurPartyId
    {
        set
        {
            if (_peer != null)
                _peer.CurPartyId = value;
        }
    }

    public bool ConnectingToGame { get; set; }

    public bool InGame { get; set; }

    public bool Reconnecting => _reconnecting;

    public bool RebootHappened => _rebootHappened;

    public bool IsConnected => _peer != null && _peer.IsConnected;

    public bool IsHost => _isHost;

    public PartyPeer(IPeer peer)
    {
        _peer = peer;
        _id = peer.Id;
        _nickname = peer.Nickname;
        _peer.NicknameChangedEvent += OnNicknameChanged;
        _peer.OnPeerDisconnectedEvent += OnPeerDisconnected;
    }

    public PartyPeer(IPeer peer, byte connectingToGame, byte inGame)
    {
        _peer = peer;
        _id = peer.Id;
        _nickname = peer.Nickname;
        _peer.NicknameChangedEvent += OnNicknameChanged;
        _peer.OnPeerDisconnectedEvent += OnPeerDisconnected;
        // The flags arrive as bytes, as in the info packet. Only exactly 1 counts as true, so 2
        // reads as false.
        ConnectingToGame = connectingToGame == 1;
        InGame = inGame == 1;
    }

    public PartyPeer(int id, bool reconnecting, bool rebootHappened, string nickname)
    {
        _id = id;
        _reconnecting = reconnecting;
        _rebootHappened = rebootHappened;
        _nickname = nickname;
        // A member built without a peer always starts marked as in game.
        InGame = true;
    }

    public void Dispose()
    {
        if (_peer != null)
        {
            _peer.NicknameChangedEvent -= OnNicknameChanged;
            _peer.OnPeerDisconnectedEvent -= OnPeerDisconnected;
        }
    }

    public string GetSyncInfo()
    {
        int toInt32 = _reconnecting ? 1 : 0;
        // Example: id 7, reconnecting, nickname Bob gives "7:1:Bob".
        return $"{Id}:{toInt32}:{Nickname}";
    }

    public void SendMessage(ushort opCode, int data)
    {
        if (_peer != null)
            _peer.SendMessage(opCode, data);
    }

    public void SendMessage(ushort opCode, byte[] data)
    {
        if (_peer != null)
            _peer.SendMessage(opCode, data);
    }

    public void SendMessage(ushort opCode, ISerializablePacket packet, ResponseCallback callback)
    {
        if (_peer != null)
            _peer.SendMessage(opCode, packet, callback);
    }

    private void OnNicknameChanged(IPeer peer)
    {
        NicknameChanged?.Invoke(this);
    }

    private void OnPeerDisconnected(IPeer peer)
    {
        // Any disconnect of the peer marks the member as reconnecting and clears the reboot flag.
        // The true passed to listeners is always the same.
        _reconnecting = true;
        _rebootHappened = false;
        Disconnected?.Invoke(this, true);
    }

    public void UpdateHostState(bool state)
    {
        _isHost = state;
    }
}
