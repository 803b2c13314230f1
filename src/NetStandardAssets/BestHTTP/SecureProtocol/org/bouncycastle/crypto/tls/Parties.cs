/*
 * Keeps the server's registry of parties and turns incoming party messages into calls on the
 * matching Party. Start registers one handler per opcode on the assigned server. Each handler
 * parses its payload, looks up the Party by id in the dictionary, and forwards the request.
 * Parties are created only through CreateParty, which subscribes to their Disposed event so a
 * party removes its own entry when it disposes. After a restart, members report their old party
 * state; the first report rebuilds the party under its old id, and later reports are matched into
 * it by that id.
 */
using System.Collections.Generic;
using System.Linq;
using MasterServerToolkit.MasterServer;
using MasterServerToolkit.Networking;
using NaughtyAttributes;
using UnityEngine;

public class Parties : MonoBehaviour
{
    [SerializeField]  
    private MasterServerToolkit.MasterServer.ServerBehaviour _server;
    [SerializeField, ExpandableAttribute]
    private PartySettings _settings;
    
    /// <summary>
    /// Live parties keyed by Id; an entry leaves through OnPartyDisposing when its party raises
    /// Disposed, or through Dispose below.
    /// </summary>
    private readonly Dictionary<int, Party> _parties = new Dictionary<int, Party>();

    private const string _logStart = "[Parties]";

    private int _nextPartyId = 0;
    /// <summary>
    /// Pre-increment, so the first party gets id 1, the next 2, and so on; the counter never resets
    /// while this component lives, so ids are not reused.
    /// </summary>
    private int NextPartyId => ++_nextPartyId;
    
    /// <summary>
    /// _server must be assigned before Start runs, since every handler is registered on it here.
    /// </summary>
    private void Start()
    {
        _server.OnServerStoppedEvent += OnServerStopped;
        PacketHandler phInitParty = new PacketHandler(OpCodes.InitPartyReq, HandlePartyInitRequest);
        _server.RegisterMessageHandler(phInitParty);
        
        PacketHandler phInvite = new PacketHandler(OpCodes.PartyInviteReq, HandlePartyInviteRequest);
        _server.RegisterMessageHandler(phInvite);
        
        PacketHandler phJoin = new PacketHandler(OpCodes.JoinPartyReq, HandlePartyJoinRequest);
        _server.RegisterMessageHandler(phJoin);
        
        PacketHandler phSyncOld = new PacketHandler(OpCodes.PartyResyncOldPeer, HandlePartyOldPeerResync);
        _server.RegisterMessageHandler(phSyncOld);

        PacketHandler resyncRestart = new PacketHandler(OpCodes.PartyResyncAfterReboot, HandleRebootResync);
        _server.RegisterMessageHandler(resyncRestart);

        PacketHandler matchmakingStart = new PacketHandler(OpCodes.StartMatchmaking, HandleMatchmakingStartMsg);
        _server.RegisterMessageHandler(matchmakingStart);

        PacketHandler matchmakingStop = new PacketHandler(OpCodes.StopMatchmaking, HandleMatchmakingStopMsg);
        _server.RegisterMessageHandler(matchmakingStop);
        
        PacketHandler gameFoundMsg = new PacketHandler(OpCodes.PartyGameFound, HandlePartyGameFoundMsg);
        _server.RegisterMessageHandler(gameFoundMsg);
        
        PacketHandler peerConnectedToGameMsg = new PacketHandler(OpCodes.MemberConnectedToGame, HandlePartyPeerConnectedToGameMsg);
        _server.RegisterMessageHandler(peerConnectedToGameMsg);
        
        PacketHandler peerQuitGameMsg = new PacketHandler(OpCodes.MemberQuitGame, HandlePartyPeerQuitGameMsg);
        _server.RegisterMessageHandler(peerQuitGameMsg);

        PacketHandler kickMsg = new PacketHandler(OpCodes.KickPartyMemberReq, HandleKickRequest);
        _server.RegisterMessageHandler(kickMsg);

        PacketHandler leaveMsg = new PacketHandler(OpCodes.LeavePartyReq, HandleLeaveRequest);
        _server.RegisterMessageHandler(leaveMsg);
    }

    private void OnApplicationQuit()
    {
        Dispose();
    }
    private void OnServerStopped()
    {
        Dispose();
    }
    private void Dispose()
    {
        // Iterates a copy because each p.Dispose raises Disposed, and OnPartyDisposing then
        // removes that entry; removing from the dictionary while enumerating it directly would
        // throw.
        foreach (var p in _parties.Values.ToList())
        {
            p.Dispose();
        }
        _parties.Clear();
    }
    private void OnPartyDisposing(Party party)
    {
        // Unsubscribes so the disposed party keeps no reference back to this handler.
        party.Disposed -= OnPartyDisposing;
        _parties.Remove(party.Id);
        Logger.Log($"{_logStart} Party {party.Id} is removed! Parties count: {_parties.Count}");
    }
    private void HandlePartyInitRequest(IIncomingMessage message)
    {
        if (_server == null || !_server.IsRunning)
        {
            Logger.Log($"{_logStart} Server is null or not running. Skipping [HandlePartyInitRequest]");
            return;
        }
        // The requester becomes host; the Party constructor adds it as the first member and sends
        // the first sync.
        PartyPeer host = new PartyPeer(message.Peer);
        CreateParty(host);
    }
    /// <summary>
    /// oldId stays -1 for a fresh party; the reboot path passes the party's pre-restart id so that
    /// TryFindPartyByOldId can route later resync requests from other members into it.
    /// </summary>
    private Party CreateParty(PartyPeer host, int oldId = -1)
    {
        Party newParty = new Party(NextPartyId, host, _settings.TimeToReconnect, _settings.GameConnectionTime, oldId);

        newParty.Disposed += OnPartyDisposing;

        // Dictionary.Add throws on a duplicate key; NextPartyId advancing on every call keeps the
        // keys distinct.
        _parties.Add(newParty.Id, newParty);
        Logger.Log($"{_logStart} Party {newParty.Id} is added! Parties count: {_parties.Count}");
        return newParty;
    }
    
    private void HandlePartyOldPeerResync(IIncomingMessage message)
    {
        string msg = message.AsString();
        Logger.Log($"{_logStart} [HandlePartyOldPeerResync] msg: {msg}");
        // Payload is "partyId;oldPeerId;connectingToGame;inGame", for example "3;17;0;1" for party
        // 3, old peer 17, not connecting, already in game; a malformed field makes Parse throw.
        string[] parsed = msg.Split(';');
        int partyId = int.Parse(parsed[0]);
        int oldPeerId = int.Parse(parsed[1]);
        byte connectingToGame = byte.Parse(parsed[2]);
        byte inGame = byte.Parse(parsed[3]);

        if (!_parties.ContainsKey(partyId))
        {
            Logger.Log($"{_logStart} Couldn't find Party with id {partyId}!");
            message.Respond(ResponseStatus.Failed);
            return;
        }
        // Passing false means only a member still flagged Reconnecting in that party can be
        // matched, not a placeholder created by a reboot.
        if (!_parties[partyId].TryUpdateOldPeer(oldPeerId, false, message.Peer, connectingToGame, inGame))
        {
            Logger.Log($"{_logStart} Old Party found but there is no player with id {oldPeerId} inside!");
            message.Respond(ResponseStatus.Failed);
            return;
        }
        message.Respond(ResponseStatus.Success);
    }
    private void HandlePartyInviteRequest(IIncomingMessage message)
    {
        if (!message.Peer.IsConnected)
        {
            Logger.Log($"{_logStart} Received Party invite request but sender is not connected!");
            return;
        }
        string msg = message.AsString();
        // The payload order is "targetId;partyId", so "42;3" invites peer 42 into party 3; the
        // party id sits at index 1.
        string[] parsed = msg.Split(';');
        int partyId = int.Parse(parsed[1]);
        if (!_parties.ContainsKey(partyId))
        {
            Logger.Log($"{_logStart} Received Party invite request but couldn't find Party with id {partyId}!");
            message.Respond("Try again later", ResponseStatus.Failed);
            return;
        }
        int targetId = int.Parse(parsed[0]);
        IPeer target = _server.GetPeer(targetId);
        if (target == null)
        {
            Logger.Log($"{_logStart} Received Party invite request but couldn't find target user with id {targetId}!");
            message.Respond("Player not found", ResponseStatus.Failed);
            return;
        }
        if (!target.IsConnected)
        {
            Logger.Log($"{_logStart} Received Party invite request but target user is not connected!");
            message.Respond("Player offline", ResponseStatus.Failed);
            return;
        }
        // The reason word is spliced into the reply, for example "Party is Full".
        if (!_parties[partyId].CanJoin(out string reason))
        {
            Logger.Log($"{_logStart} Received Party invite request but it can't be joined!");
            message.Respond($"Party is {reason}", ResponseStatus.Failed);
            return;
        }
        
        // The invitee receives "senderNickname;partyId" and can answer with a join request
        // carrying that id.
        string data = $"{message.Peer.Nickname};{partyId}";
        target.SendMessage(OpCodes.PartyInvite, data);
        
        message.Respond(ResponseStatus.Success);
    }   
    private void HandlePartyJoinRequest(IIncomingMessage message)
    {
        if (!message.Peer.IsConnected)
        {
            Logger.Log($"{_logStart} Received Party join request but sender is not connected!");
            return;
        }
        
        // Payload is just the party id as an int.
        int partyId = message.AsInt();
        if (!_parties.ContainsKey(partyId))
        {
            Logger.Log($"{_logStart} Received Party join request but couldn't find Party with id {partyId}!");
            message.Respond("Party not found", ResponseStatus.Failed);
            return;
        }
        
        Party party = _parties[partyId];
        if (!party.CanJoin(out string reason))
        {
            Logger.Log($"{_logStart} Got join request from peer {message.Peer.Id}:{message.Peer.Nickname} but it can not be joined! Reason: {reason}");
            message.Respond($"Party is {reason}", ResponseStatus.Failed);
            return;
        }

        // A peer recorded in another existing party leaves it first, without a removal notice
        // (notify false), so that it ends up in only one party.
        if (message.Peer.CurPartyId != -1 && _parties.ContainsKey(message.Peer.CurPartyId))
        {
            _parties[message.Peer.CurPartyId].Leave(message.Peer, false);
        }
        party.Join(message.Peer);
        message.Respond(ResponseStatus.Success);
    }
    /// <summary>
    /// Rebuilds a party after a server restart from the state a reconnecting member reports.
    /// </summary>
    private void HandleRebootResync(IIncomingMessage message)
    {
        PartyInfoPacket packet = message.Deserialize(new PartyInfoPacket());
        Logger.Log($"{_logStart} [{nameof(HandleRebootResync)}] Data: {packet}");
        int partyId = packet.Id;
        int senderOldId = packet.Properties.AsInt("OldSenderId", 0);
        byte connectingToGame = packet.Properties.AsByte("ConnectingToGame", 0);
        byte inGame = packet.Properties.AsByte("InGame", 0);

        // A live party whose OldId equals the reported id means another member has already rebuilt
        // it, so the sender only replaces its own placeholder.
        if (TryFindPartyByOldId(partyId, out Party party))
        {
            // Passing true means only placeholders marked RebootHappened match the sender's old
            // id.
            if (!party.TryUpdateOldPeer(senderOldId, true, message.Peer, connectingToGame, inGame))
            {
                message.Respond(ResponseStatus.Failed);
                return;
            }
            message.Respond(ResponseStatus.Success);
            return;
        }
        
        List<PartyPeer> resyncedPeers = new List<PartyPeer>();
        // Falls back to the sender as host when no peer packet is flagged IsHost.
        int hostOldId = senderOldId;
        // Example: peers with old ids 5 (host), 7 and 9, sender 7: hostOldId becomes 5,
        // placeholders are built for 5 and 9, and 7 joins as the live sender.
        for (int i = 0; i < packet.PeerPackets.Count; i++)
        {
            var peerPacket = packet.PeerPackets[i];
            if (peerPacket.IsHost == 1)
            {
                hostOldId = peerPacket.Id;
            }
            if (peerPacket.Id == senderOldId)
            {
                // The sender is skipped here because it is added separately, as a live peer.
                continue;
            }
            int peerId = peerPacket.Id;
            string peerNickname = peerPacket.Nickname;
            // Placeholders built from the reported id and nickname; RebootResync starts their
            // reconnect countdown, so they are removed unless their owners resync in time.
            resyncedPeers.Add(new PartyPeer(peerId, true, true, peerNickname));
        }
        PartyPeer sender = new PartyPeer(message.Peer, connectingToGame, inGame);
        // A null host makes the constructor add nobody; RebootResync then adds the members and
        // picks the host.
        CreateParty(null, partyId).RebootResync(resyncedPeers, sender, senderOldId, hostOldId);
        message.Respond(ResponseStatus.Success);
    }

    private void HandleMatchmakingStartMsg(IIncomingMessage message)
    {
        UpdateMatchmakingState(message, true);
    }

    private void HandleMatchmakingStopMsg(IIncomingMessage message)
    {
        UpdateMatchmakingState(message, false);
    }

    /// <summary>
    /// Start and stop both land here; a request from a peer that is not a member of an existing
    /// party is ignored.
    /// </summary>
    private void UpdateMatchmakingState(IIncomingMessage message, bool state)
    {
        int partyId = message.AsInt();
        int peerId = message.Peer.Id;
        Logger.Log($"{_logStart} [{nameof(UpdateMatchmakingState)}] party id: {partyId}; state: {state}");
        if (_parties.ContainsKey(partyId) && _parties[partyId].Contains(peerId, out _))
        {
            _parties[partyId].UpdateMatchmakingState(state);
        } 
    }

    private void HandlePartyGameFoundMsg(IIncomingMessage message)
    {
        GameInfoPacket packet = message.Deserialize(new GameInfoPacket());
        // The party id arrives inside the packet's properties, not as the message body.
        var partyId = packet.Properties.AsInt("PartyId", 0);
        Logger.Log($"{_logStart} [{nameof(HandlePartyGameFoundMsg)}] party id: {partyId}");
        _parties[partyId].InitGameInfo(packet);
    }

    private void HandlePartyPeerConnectedToGameMsg(IIncomingMessage message)
    {
        int partyId = message.AsInt();
        Logger.Log($"{_logStart} [{nameof(HandlePartyPeerConnectedToGameMsg)}] party id: {partyId}; Peer - {message.Peer.Id}:{message.Peer.Nickname}");
        _parties[partyId].UpdatePeerInGameState(message.Peer.Id, true);
    }

    private void HandlePartyPeerQuitGameMsg(IIncomingMessage message)
    {
        int partyId = message.AsInt();
        Logger.Log($"{_logStart} [{nameof(HandlePartyPeerQuitGameMsg)}] party id: {partyId}; Peer - {message.Peer.Id}:{message.Peer.Nickname}");
        _parties[partyId].UpdatePeerInGameState(message.Peer.Id, false);
    }

    private void HandleKickRequest(IIncomingMessage message)
    {
        // Payload is "partyId;targetId"; Party.HandleKickRequest accepts the kick only when the
        // sender is the host.
        string[] parsed = message.AsString().Split(';');
        int partyId = int.Parse(parsed[0]);
        int targetId = int.Parse(parsed[1]);
        int senderId = message.Peer.Id;
        Logger.Log($"{_logStart} [{nameof(HandleKickRequest)}] party id: {partyId}; sender id: {senderId}; target id: {targetId}");
        if (_parties.ContainsKey(partyId))
        {
            _parties[partyId].HandleKickRequest(senderId, targetId);
        } 
    }

    private void HandleLeaveRequest(IIncomingMessage message)
    {
        int partyId = message.AsInt();
        int peerId = message.Peer.Id;
        Logger.Log($"{_logStart} [{nameof(HandleLeaveRequest)}] party id: {partyId}; peer - {peerId}:{message.Peer.Nickname}");
        // Only current members can leave; notify true makes Remove send the removal message to the
        // leaver.
        if (_parties.ContainsKey(partyId) && _parties[partyId].Contains(peerId, out PartyPeer peer))
        {
            _parties[partyId].Leave(peer, true);
        }
    }
    
    /// <summary>
    /// Linear scan over a snapshot that skips parties already disposing and returns the first whose
    /// OldId matches.
    /// </summary>
    private bool TryFindPartyByOldId(int oldId, out Party result)
    {
        result = null;
        List<Party> parties = _parties.Values.ToList();
        for (int i = 0; i < parties.Count; i++)
        {
            Party p = parties[i];
            if (p.Disposing)
            {
                continue;
            }
            if (p.OldId == oldId)
            {
                result = p;
                return true;
            }
        }
        return false;
    }
}
