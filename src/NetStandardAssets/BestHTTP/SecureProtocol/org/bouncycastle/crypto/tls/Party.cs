/*
 * Holds one party's members, host, matchmaking flag and game-connection state, and pushes that
 * state to the members. The constructor registers the party with the update runner and Dispose
 * unregisters it, so Update runs every tick in between. Members enter through Add and leave
 * through Remove, which subscribe and unsubscribe their nickname and disconnect events. A
 * disconnected member waits in a countdown list until it expires and Remove drops it, unless
 * TryUpdateOldPeer first swaps in the member's new connection. Most state changes end in Sync, and
 * removing the last member disposes the party and raises Disposed.
 */
using System;
using System.Collections.Generic;
using MasterServerToolkit.MasterServer;
using MasterServerToolkit.Networking;
using MasterServerToolkit.Utils;
using UnityEngine;
using UnityEngine.Events;
using Random = UnityEngine.Random;

public class Party : IUpdatable
{
    /// <summary>
    /// CanJoin is the check that enforces this limit; Add adds without checking.
    /// </summary>
    public const int MaxPlayers = 5;
    public event UnityAction<Party> Disposed;

    public int Id => _id;
    public int OldId => _oldId;
    public bool Disposing => _disposing;

    private readonly int _id;
    private readonly int _oldId;
    
    private readonly float _timeToReconnect;
    private readonly float _gameConnectionTime;
    
    private PartyPeer _host;
    
    private bool _disposing = false;
    private bool _matchmaking = false;

    private GameInfoPacket _gameInfo;
    private bool _gameConnectionTimerActive;
    private float _passedTime = 0;

    private readonly string _logStart = "[Party]";
    
    private readonly List<PartyPeer> _players = new List<PartyPeer>();
    /// <summary>
    /// Each pair is a member waiting to reconnect and its remaining seconds.
    /// </summary>
    private readonly List<(PartyPeer, float)> _reconnectingPlayers = new List<(PartyPeer, float)>();
    
    /// <summary>
    /// The setter keeps the host flag on one peer at a time: it clears the old host, then sets the
    /// new one; assigning the current host does nothing.
    /// </summary>
    private PartyPeer Host
    {
        get => _host;
        set
        {
            if (_host == value)
            {
                return;
            }
            _host?.UpdateHostState(false);
            _host = value;
            _host?.UpdateHostState(true);
        }
    }
    public Party(int id, PartyPeer host, float timeToReconnect, float gameConnectionTime, int oldId)
    {
        // Registered first so that Update runs every tick until Dispose removes it.
        DynamicSingletonBehaviour<MstUpdateRunner>.Instance.Add(this);
        
        _id = id;
        _oldId = oldId;
        Host = host;
        _timeToReconnect = timeToReconnect;
        _gameConnectionTime = gameConnectionTime;

        // Makes log lines read like "[Party]:[3]".
        _logStart += $":[{_id}]";
        Logger.Log($"{_logStart} Created!");
        // Host is null on the reboot path, so no member is added until RebootResync runs.
        if (Host != null)
        {
            Add(Host, true);
        }
    }
    /// <summary>
    /// The sender is added live; each placeholder is added and then sent straight to
    /// OnPeerDisconnected with sync false, which starts its reconnect countdown; a single
    /// composition sync follows at the end.
    /// </summary>
    public void RebootResync(List<PartyPeer> oldPeers, PartyPeer sender, int senderOldId, int hostOldId)
    {
        if (senderOldId == hostOldId)
        {
            Host = sender;
        }

        Add(sender, false);
        for (int i = 0; i < oldPeers.Count; i++)
        {
            if (oldPeers[i].Id == hostOldId)
            {
                Host = oldPeers[i];
            }
            Add(oldPeers[i], false);
            OnPeerDisconnected(oldPeers[i], false);
        }
        Sync(true);
    }
    public void Update(float deltaTime)
    {
        UpdateReconnectingPlayers();
        UpdateGameConnectionTimer();
    }
    private void UpdateReconnectingPlayers()
    {
        if (_reconnectingPlayers.Count == 0)
        {
            return;
        }
        for (int i = 0; i < _reconnectingPlayers.Count; i++)
        {
            (PartyPeer, float) pair = _reconnectingPlayers[i];
            // The Reconnecting flag is checked on the member list; if TryUpdateOldPeer already
            // replaced this member, or it was removed, the countdown entry is dropped.
            if (!ContainsReconnecting(pair.Item1.Id, out _))
            {
                _reconnectingPlayers.RemoveAt(i);
                i--;
                continue;
            }
            // An expired entry is removed with notify and sync; disposeIfEmpty true disposes the
            // party if that empties it.
            if (pair.Item2 <= 0)
            {
                _reconnectingPlayers.RemoveAt(i);
                i--;
                Remove(pair.Item1, true, true, true);
                continue;
            }
            // The tuple is a value copy, so the decremented time must be written back into the
            // list.
            pair.Item2 -= Time.deltaTime;
            _reconnectingPlayers[i] = pair;
        }
    }
    /// <summary>
    /// The timer starts when a member reports being in game; once _gameConnectionTime seconds pass,
    /// matchmaking and game info are reset and every member not in game is dropped, with one sync
    /// afterwards.
    /// </summary>
    private void UpdateGameConnectionTimer()
    {
        if (!_gameConnectionTimerActive)
        {
            return;
        }
        if (_passedTime >= _gameConnectionTime)
        {
            Logger.Log($"{_logStart} Game connection time is over!");
            _passedTime = 0;
            _gameConnectionTimerActive = false;
            _matchmaking = false;
            _gameInfo = null;
            bool change = false;
            for (int i = 0; i < _players.Count; i++)
            {
                if (_players[i].InGame)
                {
                    continue;
                }

                Remove(_players[i], true, false);
                // Remove shortened _players, so the index steps back to avoid skipping the next
                // member.
                i--;
                change = true;
            }
            Sync(change);
            return;
        }
        _passedTime += Time.deltaTime;
    }
    /// <summary>
    /// Add subscribes and Remove unsubscribes, so each member's handlers are attached only while it
    /// belongs to the party.
    /// </summary>
    private void UpdateEventsSub(PartyPeer peer, bool sub)
    {
        if (sub)
        {
            peer.NicknameChanged += OnPeerNicknameChanged;
            peer.Disconnected += OnPeerDisconnected;
        }
        else
        {
            peer.NicknameChanged -= OnPeerNicknameChanged;
            peer.Disconnected -= OnPeerDisconnected;
        }
    }
    
    public bool Contains(int peerId, out PartyPeer peer)
    {
        peer = null;
        for (int i = 0; i < _players.Count; i++)
        {
            if (_players[i].Id == peerId)
            {
                peer = _players[i];
                return true;
            }
        }
        return false;
    }  
    /// <summary>
    /// Matches on the member's Reconnecting flag, not on the countdown list.
    /// </summary>
    public bool ContainsReconnecting(int peerId, out PartyPeer peer)
    {
        peer = null;
        for (int i = 0; i < _players.Count; i++)
        {
            if (_players[i].Reconnecting && _players[i].Id == peerId)
            {
                peer = _players[i];
                return true;
            }
        }
        return false;
    }
    public bool ContainsReconnectingReboot(int peerId, out PartyPeer peer)
    {
        peer = null;
        for (int i = 0; i < _players.Count; i++)
        {
            if (_players[i].Reconnecting && _players[i].RebootHappened && _players[i].Id == peerId)
            {
                peer = _players[i];
                return true;
            }
        }
        return false;
    }
    
    /// <summary>
    /// Finds the disconnected member by its old id, builds a new PartyPeer from the new connection,
    /// hands over host if the old entry was the host, swaps the entries and syncs with
    /// compositionChanged false.
    /// </summary>
    public bool TryUpdateOldPeer(int oldId, bool rebootHappened, IPeer newPeer, byte connectingToGame, byte inGame)
    {
        bool containsOldPeer;
        PartyPeer oldPeer;
        
        if (rebootHappened)
        {
            containsOldPeer = ContainsReconnectingReboot(oldId, out oldPeer);
        }
        else
        {
            containsOldPeer = ContainsReconnecting(oldId, out oldPeer);
        }
        
        if (!containsOldPeer)
        {
            Logger.Log($"{_logStart} There is no peer with id {oldId}! Reconnecting after reboot: {rebootHappened}");
            return false;
        }
        PartyPeer partyPeer = new PartyPeer(newPeer, connectingToGame, inGame);
        if (Host.Reconnecting && oldPeer.Id == Host.Id)
        {
            Host = partyPeer;
        }
        // disposeIfEmpty false matters: if this member is the only one, removing it first would
        // empty and dispose the party before the replacement is added.
        Remove(oldPeer, false, false, false);
        Add(partyPeer, false);
        Sync(false);
        return true;
    }

    /// <summary>
    /// RebootResync passes sync false so it can send a single sync at the end.
    /// </summary>
    private void OnPeerDisconnected(PartyPeer peer, bool sync)
    {
        Logger.Log($"{_logStart} Peer {peer.Id} disconnected! Waiting for {_timeToReconnect}s. before removing");
        _reconnectingPlayers.Add(new ValueTuple<PartyPeer, float>(peer, _timeToReconnect));
        if (sync)
        {
            Sync(false);
        }
    }
    public void Join(IPeer peer)
    {
        Logger.Log($"{_logStart} [Join]");
        var partyPeer = new PartyPeer(peer);
        Add(partyPeer, true);
    }
    public bool CanJoin(out string reason)
    {
        // Checks run in order, so an empty party reports "Empty" before "Full"; with 5 members the
        // reason is "Full".
        reason = "";
        bool hasFreeSlots = _players.Count < MaxPlayers;
        bool isOwnerAvailable = _players.Count > 0;
        
        if (!isOwnerAvailable)
        {
            reason = "Empty";
            return false;
        }

        if (!hasFreeSlots)
        {
            reason = "Full";
            return false;
        }

        if (_matchmaking)
        {
            reason = "Matchmaking";
            return false;
        }

        if (Host != null && Host.InGame)
        {
            reason = "In Game";
            return false;
        }
        
        return true;
    }
    private void Add(PartyPeer newPeer, bool sync)
    {
        _players.Add(newPeer);
        newPeer.CurPartyId = _id;
        UpdateEventsSub(newPeer, true);
        Logger.Log($"{_logStart} Peer {newPeer.Id} added! Players count: {_players.Count}");
        // A member who joins while game info is pending receives it at once, unless it is already
        // connecting or in game.
        if (_matchmaking && _gameInfo != null && !newPeer.ConnectingToGame && !newPeer.InGame)
        {   
            SendGameInfoTo(newPeer);
        }
        if (sync)
        {
            Sync(true);
        }
    }
    public void Leave(IPeer peer, bool notify)
    {
        Logger.Log($"{_logStart} [Leave]");
        for (int i = 0; i < _players.Count; i++)
        {
            if (_players[i].Peer == peer)
            {
                Remove(_players[i], notify, true);
                return;
            }
        }
    }
    public void Leave(PartyPeer peer, bool notify)
    {
        Logger.Log($"{_logStart} [Leave]");
        Remove(peer, notify, true);
    }
    /// <summary>
    /// Order: notify, drop from the list, unsubscribe, clear the party id, dispose the peer; then
    /// either dispose an empty party or, if the host left, pick a new host.
    /// </summary>
    public void Remove(PartyPeer oldPeer, bool notify, bool sync, bool disposeIfEmpty = true)
    {
        if (notify && oldPeer.Peer != null)
        {
            oldPeer.SendMessage(OpCodes.PartyRemoveMemberMsg, Id);
        }
        _players.Remove(oldPeer);
        UpdateEventsSub(oldPeer, false);
        oldPeer.CurPartyId = -1;
        oldPeer.Dispose();
        
        Logger.Log($"{_logStart} Peer {oldPeer.Id} removed! Players count: {_players.Count}");
        
        if (disposeIfEmpty && _players.Count == 0)
        {
            Dispose();
            return;
        }

        if (oldPeer.Id == Host.Id)
        {
            // Random.Range with ints excludes the maximum: with 3 members left it returns 0, 1 or
            // 2.
            int next = Random.Range(0, _players.Count);
            Host = _players[next];
        }
        
        if (sync)
        {
            Sync(true);
        }
    }
    private void OnPeerNicknameChanged(PartyPeer peer)
    {
        Logger.Log($"{_logStart} [{nameof(OnPeerNicknameChanged)}] {peer.Id}:{peer.Nickname}");
        Sync(false);
    }
    public void UpdateMatchmakingState(bool state)
    {
        Logger.Log($"{_logStart} [{nameof(UpdateMatchmakingState)}] state: {state}");
        _matchmaking = state;
        if (!_matchmaking)
        {
            // Clearing game info when matchmaking stops keeps Add from sending a stale game to
            // later joiners.
            _gameInfo = null;
        }
        Sync(false);
    }

    public void InitGameInfo(GameInfoPacket gameInfo)
    {
        Logger.Log($"{_logStart} [InitGameInfo]");
        _gameInfo = gameInfo;
        // Flagging the host first makes the loop skip it; members already connecting are skipped
        // as well.
        _host.ConnectingToGame = true;
        for (int i = 0; i < _players.Count; i++)
        {
            var player = _players[i];
            if (player.ConnectingToGame)
            {
                continue;
            }
            SendGameInfoTo(player);
        }
    }
    private void SendGameInfoTo(PartyPeer partyPeer)
    {
        Logger.Log($"{_logStart} [{nameof(SendGameInfoTo)}] target is {partyPeer.Id}:{partyPeer.Nickname}");
        partyPeer.SendMessage(OpCodes.PartyGameFound, _gameInfo, OnSendGameInfoCallback);
    }

    /// <summary>
    /// Only a successful reply from a current member marks that member as connecting to the game.
    /// </summary>
    private void OnSendGameInfoCallback(ResponseStatus status, IIncomingMessage response)
    {
        Logger.Log($"{_logStart} [{nameof(OnSendGameInfoCallback)}] response peer id: {response.Peer.Id}");
        if (status == ResponseStatus.Success && Contains(response.Peer.Id, out var partyPeer))
        {
            partyPeer.ConnectingToGame = true;
            Logger.Log($"{_logStart} Changed peer {partyPeer.Id}:{partyPeer.Nickname} ConnectingToGame to true");
            Sync(false);
        }
    }

    public void UpdatePeerInGameState(int peerId, bool state)
    {
        Logger.Log($"{_logStart} [{nameof(UpdatePeerInGameState)}] peerId: {peerId}");
        if (Contains(peerId, out var partyPeer))
        {
            // Both joining and quitting the game clear ConnectingToGame; only joining starts the
            // game-connection timer.
            partyPeer.ConnectingToGame = false;
            partyPeer.InGame = state;
            if (state)
            {
                _gameConnectionTimerActive = true;
            }
            Logger.Log($"{_logStart} Changed peer {partyPeer.Id}:{partyPeer.Nickname} InGame to {state}");
            Sync(false);
        }
    }

    public void HandleKickRequest(int senderId, int targetId)
    {
        if (Host == null)
        {
            return;
        }
        // The kick succeeds only when the sender is a member and is the current host; the target
        // is notified.
        if (Contains(senderId, out PartyPeer sender) && Host == sender && Contains(targetId, out PartyPeer target))
        {
            Remove(target, true, true);
        }
    }

    /// <summary>
    /// Flags travel as 0/1 bytes, and the CompositionChanged property tells clients whether
    /// membership changed or only member state did.
    /// </summary>
    private byte[] CreateSyncMsg(bool compositionChanged)
    {
        List<PartyPeerInfoPacket> peerPackets = new List<PartyPeerInfoPacket>();
        for (int i = 0; i < _players.Count; i++)
        {
            PartyPeer p = _players[i];
            byte isHost = (byte)(p.IsHost ? 1 : 0);
            byte restart = (byte)(p.Reconnecting ? 1 : 0);
            byte connecting = (byte)(p.ConnectingToGame ? 1 : 0);
            byte inGame = (byte)(p.InGame ? 1 : 0);
            PartyPeerInfoPacket peerPacket = new PartyPeerInfoPacket(p.Id, isHost, restart, connecting, inGame, p.Nickname);
            peerPackets.Add(peerPacket);
        }
        
        byte matchmaking = (byte)(_matchmaking ? 1 : 0);
        PartyInfoPacket packet = new PartyInfoPacket(_id, matchmaking, peerPackets);
        byte change = (byte)(compositionChanged ? 1 : 0);
        packet.Properties.Add("CompositionChanged", change);
        
        Logger.Log($"{_logStart} Sync msg: {packet}");

        return packet.ToBytes();
    }
    public void Sync(bool compositionChanged)
    {
        // Once disposing, syncs are dropped, and members that are not connected are skipped.
        if (_disposing)
        {
            return;
        }
        Logger.Log($"{_logStart} [Sync]");
        byte[] msg = CreateSyncMsg(compositionChanged);
        for (int i = 0; i < _players.Count; i++)
        {
            if (!_players[i].IsConnected)
            {
                continue;
            }
            _players[i].SendMessage(OpCodes.PartySyncMsg, msg);
        }
    }
    /// <summary>
    /// Clears the host flag, detaches and disposes every member without notifying it, clears both
    /// lists, then raises Disposed so the registry drops its entry.
    /// </summary>
    public void Dispose()
    {
        Logger.Log($"{_logStart} Disposing!");
        DynamicSingletonBehaviour<MstUpdateRunner>.Instance.Remove(this);
        
        _disposing = true;
        Host = null;

        for (int i = 0; i < _players.Count; i++)
        {
            _players[i].CurPartyId = -1;
            _players[i].Dispose();
        }
        _players.Clear();
        _reconnectingPlayers.Clear();
        
        Disposed?.Invoke(this);
    }
}
