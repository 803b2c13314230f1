/*
 * Server-side partner of the client sync. Init registers handlers for the sync and nickname
 * opcodes on the given server. Each handler copies the received fields onto the sending peer.
 */
using MasterServerToolkit.MasterServer;
using MasterServerToolkit.Networking;
using System;
using UnityEngine;
using UnityEngine.Events;

public class MstXsolla : MonoBehaviour
{
    public event UnityAction<IPeer> PeerLoginHappened;

    [SerializeField] private ServerBehaviour _server;

    private const string _logStart = "[MstXsolla]";

    public void Init()
    {
        var packetHandler = new PacketHandler((ushort)Opcodes.XsollaSync, HandleXsollaInfoSync);
        _server.RegisterMessageHandler(packetHandler);

        packetHandler = new PacketHandler((ushort)Opcodes.XollaSyncNickname, HandleNicknameChange);
        _server.RegisterMessageHandler(packetHandler);
    }

    private void HandleXsollaInfoSync(IIncomingMessage message)
    {
        var msg = message.AsString();
        Logger.Log($"{_logStart} [HandleXsollaInfoSync] msg: {msg}");
        // Expects at least three '|' fields. Fewer makes the index throw before any response is
        // sent.
        var args = msg.Split("|");

        message.Peer.XsollaId = args[0];
        message.Peer.Nickname = args[1];
        message.Peer.LastLogin = args[2];

        // Listeners run before the Success reply, which the client waits for before marking itself
        // logged in.
        PeerLoginHappened?.Invoke(message.Peer);
        message.Respond(ResponseStatus.Success);
    }

    private void HandleNicknameChange(IIncomingMessage message)
    {
        var newNick = message.AsString();
        // The '_' placeholder appears only in the log line.
        var oldNick = string.IsNullOrEmpty(message.Peer.Nickname) ? "_" : message.Peer.Nickname;
        Logger.Log($"{_logStart} Updating peer {message.Peer.Id} nickname from {oldNick} to {newNick}");

        message.Peer.Nickname = newNick;
    }
}
