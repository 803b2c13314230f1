/*
 * Tests joining rooms through the master. The private room board and the spectator section send a
 * typed join code, the master forwards the join to the room process, and the client ends up with
 * the room's game info and prefab type. Other tests talk to the master from room sockets to check
 * refused and unknown joins and join-code generation. They also check how a room registered at a
 * matchmaker allocation gets its owner and options.
 */
using System.Linq;
using MasterServerToolkit.MasterServer;
using MasterServerToolkit.Networking;
using TMPro;
using Unity.Services.Core;
using Unity.Services.Matchmaker;
using UnityEngine;
using Xsolla.Core;
using Xunit;

// Joining a room by join code through the master, spectating, join codes and the rooms the master registers.
public class JoinRoomTests : EngineTest
{
    public JoinRoomTests() => XsollaBackend.Reset();

    /// <summary>
    /// Builds a component of type T with a TMP input field as its _joinCodeView and types code into
    /// it. The text is set after Build, because only then does the component exist.
    /// </summary>
    private static T WithCodeField<T>(string code) where T : Component
    {
        T section = null;
        EngineHost.Build(() =>
        {
            var go = new GameObject(typeof(T).Name);
            section = go.AddComponent<T>().Set("_joinCodeView", go.AddComponent<TMP_InputField>());
        });
        section.Get<TMP_InputField>("_joinCodeView").text = code;
        return section;
    }

    [Fact]
    public void JoinCodeOnThePrivateRoomBoardJoinsThatRoomThroughTheMaster()
    {
        var client = LobbyClient.InLobby(out _, MasterWorld.Mode(GameMode.Modes.CTF));
        new RoomProcess(MasterWorld.Room("Public", GameMode.Modes.CTF), 2);
        var room = new RoomProcess(MasterWorld.Room("4321", GameMode.Modes.CTF, isPublic: false, port: 8200), 2);

        WithCodeField<PrivateRoomBoard>("4321").Join();
        EngineHost.RunUntil(() => client.Interactor.GameFound, 3);

        // Exactly one request reaches the room, in the form peer id;Xsolla user id;-1;1.
        Assert.Equal($"{Mst.Connection.Peer.Id};{client.Auth.UserInfo.id};-1;1", Assert.Single(room.JoinRequests));
        var game = client.Interactor.GameInfo;
        // The address is the host with the room's port 8200. The counts 2 and 10 are the room's
        // players and its maximum.
        Assert.Equal((room.RoomId, "4321", "127.0.0.1:8200", 2, 10), (game.Id, game.Name, game.Address, game.OnlinePlayers, game.MaxPlayers));
        Assert.Equal((true, PlayerPrefabType.Player, GameMode.Modes.CTF),
            (client.Interactor.ConnectedToPrivateOrCustom, client.Interactor.PlayerPrefabType, client.Interactor.ModeInfo.Mode));
    }

    [Fact]
    public void SpectatorJoinFindsTheRoomByNameAndJoinsAsSpectator()
    {
        var client = LobbyClient.InLobby(out _, MasterWorld.Mode(GameMode.Modes.CTF));
        new RoomProcess(MasterWorld.Room("5555", GameMode.Modes.CTF, isPublic: false), 4);

        WithCodeField<SpectatorJoinSection>("5555").Join();
        EngineHost.RunUntil(() => client.Interactor.GameFound, 2);

        Assert.Equal(("5555", PlayerPrefabType.Spectator), (client.Interactor.GameInfo.Name, client.Interactor.PlayerPrefabType));
    }

    // The room's refusal reaches the player as the room's status; a room the master doesn't hold is answered NotFound.
    [Fact]
    public void RefusedJoinIsAnsweredWithTheRoomsStatus()
    {
        new MasterWorld();
        // This room answers join requests with Failed.
        var room = new RoomProcess(MasterWorld.Room("Full", GameMode.Modes.CTF), answer: ResponseStatus.Failed);
        var player = new RoomProcess(MasterWorld.Room("Other", GameMode.Modes.KOTH, port: 8300)).Socket;
        ResponseStatus? status = null;
        player.SendMessage((ushort)OperationCodes.JoinRoomRequest, $"{room.RoomId};xs;-1;1", (s, r) => status = s);
        EngineHost.RunUntil(() => status != null, 1);

        Assert.Equal(ResponseStatus.Failed, status);
        // The master replaces the first field with the sender's peer id before forwarding, and the
        // rest passes through unchanged.
        Assert.Equal($"{player.Peer.Id};xs;-1;1", Assert.Single(room.JoinRequests));

        status = null;
        // An id 100 above the real room's is not registered, so the master answers NotFound.
        player.SendMessage((ushort)OperationCodes.JoinRoomRequest, $"{room.RoomId + 100};xs;-1;1", (s, r) => status = s);
        EngineHost.RunUntil(() => status != null, 1);
        Assert.Equal(ResponseStatus.NotFound, status);
    }

    [Fact]
    public void GeneratedJoinCodeIsAnUnusedNumberAndBecomesTheRoomName()
    {
        var world = new MasterWorld();
        var room = new RoomProcess(MasterWorld.Room("Server", GameMode.Modes.CTF), beforeRegister: r =>
        {
            // Registers rooms named with every number from 1000 to 9999 except 1234 and 8765, so
            // those two are the only unused codes left.
            foreach (var n in Enumerable.Range(1000, 9000).Where(n => n != 1234 && n != 8765))
                r.Socket.SendMessage(MstOpCodes.RegisterRoomRequest, MasterWorld.Room(n.ToString(), GameMode.Modes.CTF));
        });
        int code = 0;
        // The code comes back as an int; 0 means no answer yet.
        room.Socket.SendMessage((ushort)OperationCodes.GenerateJoinCode, room.RoomId, (s, r) => code = r.AsInt());
        EngineHost.RunUntil(() => code != 0, 1);

        Assert.Contains(code, new[] { 1234, 8765 });
        // The master also renames the requesting room to the generated code.
        Assert.Equal(code.ToString(), world.Rooms.GetRoom(room.RoomId).Options.Name);
    }

    // A room registered at an address the matchmaker service allocated for a player gets that player as owner
    // and the options they asked for; a placeholder room "_" is told to init as a Multiplay room.
    [Fact]
    public void AllocatedRoomGetsItsOwnerAndOptionsAndAPlaceholderIsToldToInit()
    {
        UnityServices.Reset();
        // The matchmaker service reports an allocation at port 8150, so the room later registered
        // there is the allocated one.
        MatchmakerService.Instance.SetAllocation("127.0.0.1", 8150);
        var world = new MasterWorld();
        var owner = new RoomProcess(MasterWorld.Room("Owner", GameMode.Modes.KOTH, port: 8301)).Socket;
        var registered = 0;
        owner.RegisterMessageHandler((ushort)OperationCodes.RoomRegistered, m => registered = m.AsInt());
        EngineHost.Run(0.5f);
        var wanted = new MstProperties();
        wanted.Set("roomMode", "XBall");
        // Sends the wanted properties with opcode 31014. The assertions below expect them in the
        // allocated room's custom options.
        owner.SendMessage(31014, wanted.ToBytes());
        EngineHost.Run(1);

        var allocated = new RoomProcess(MasterWorld.Room("Multiplay", GameMode.Modes.CTF, port: 8150));
        // Registered at port 8151, outside the allocation, under the placeholder name _.
        var placeholder = new RoomProcess(MasterWorld.Room("_", GameMode.Modes.CTF, port: 8151));

        var custom = world.Rooms.GetRoom(allocated.RoomId).Options.CustomOptions;
        Assert.Equal((owner.Peer.Id, "XBall", allocated.RoomId), (custom.AsInt("mst.userId"), custom.AsString("roomMode"), registered));
        // Each of the two rooms receives exactly one message: the allocated room a
        // CheckOptionsMessage and the placeholder an InitMultiplayRoom.
        Assert.Equal((ushort)OperationCodes.CheckOptionsMessage, Assert.Single(allocated.Received).OpCode);
        Assert.Equal((ushort)OperationCodes.InitMultiplayRoom, Assert.Single(placeholder.Received).OpCode);
    }
}
