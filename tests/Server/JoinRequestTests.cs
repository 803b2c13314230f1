/*
 * Tests the game server's handling of join requests the master forwards as semicolon-separated
 * strings. It checks the reply status and text, and the join queue that counts accepted players
 * until they connect. It also checks spots held for a room's owner and for parties, and refusals
 * from closed, outdated or nearly destroyed rooms. PublicRoom builds a ready room, and Ask passes
 * a JoinRoomRequest message to the server through the rig and returns its status.
 */
using MasterServerToolkit.MasterServer;
using MasterServerToolkit.Networking;
using UnityEngine;
using Xunit;

// The game server accepts or refuses a join request the master forwards, and publishes its room state.
public class JoinRequestTests : EngineTest
{
    /// <summary>
    /// The room name and mode come from arguments, and the helper fails the test if the mode is not
    /// ready within 8.
    /// </summary>
    private static ServerRig PublicRoom()
    {
        Mst.Args.Set(Mst.Args.Names.RoomName, "Paint 3");
        Mst.Args.Set(Mst.Args.Names.RoomMode, "CTF");
        var rig = new ServerRig().StartMaster().StartGameServer();
        Assert.True(EngineHost.RunUntil(() => rig.ModeReady, 8));
        return rig;
    }

    /// <summary>
    /// answer is compared only when given, so callers can check the status alone.
    /// </summary>
    private static ResponseStatus Ask(ServerRig rig, string request, string answer = null)
    {
        var (status, text) = rig.Ask(MessageHelper.Create(MstOpCodes.JoinRoomRequest, request));
        if (answer != null) Assert.Equal(answer, text);
        return status;
    }

    [Fact]
    public void PlayerAskingTheMasterIsQueuedGetsTheGameAndIsCountedWhenItConnects()
    {
        var rig = PublicRoom();
        var player = ServerRig.Client();
        ResponseStatus status = ResponseStatus.Default;
        GameInfoPacket game = null;
        // The player goes through the master with room id, a fresh guid, -1 and 1. On success the
        // reply holds the game's address.
        player.SendMessage((ushort)OperationCodes.JoinRoomRequest, $"{rig.Room.RoomId};{System.Guid.NewGuid()};-1;1", (s, m) =>
        {
            status = s;
            if (s == ResponseStatus.Success) game = m.Deserialize(new GameInfoPacket());
        });
        EngineHost.RunUntil(() => status != ResponseStatus.Default, 1);

        Assert.Equal(ResponseStatus.Success, status);
        Assert.Equal($"127.0.0.1:{rig.Transport.ConnectionData.Port}", game.Address);
        // Accepted but not yet connected, the player sits in the join queue. rig.Join then
        // connects it, and 0.1 s later the queue is empty and the room counts one player online.
        Assert.Equal(1, rig.Server.JoinQueueCount);

        rig.Join();
        EngineHost.Run(0.1f);
        Assert.Equal(0, rig.Server.JoinQueueCount);
        Assert.Equal(1, rig.Room.OnlineCount);
    }

    [Fact]
    public void MalformedRequestsAndRequestsWhileInitializingAreRefused()
    {
        Mst.Args.Set(Mst.Args.Names.RoomMode, "CTF");
        var rig = new ServerRig().StartMaster().StartGameServer();
        // Waiting only for registration leaves the mode still starting, so the first request is
        // answered NotHandled with its first field echoed.
        Assert.True(EngineHost.RunUntil(() => rig.Registered, 3));

        Assert.Equal(ResponseStatus.NotHandled, Ask(rig, "3;x;-1;1", "3"));
        Assert.True(EngineHost.RunUntil(() => rig.ModeReady, 8));
        // Once the mode is ready, each of these is refused with empty text. They have three fields
        // instead of four, a non-numeric first or third field, or a last field of 0.
        foreach (var malformed in new[] { "3;x;-1", "a;x;-1;1", "3;x;b;1", "3;x;-1;0" })
            Assert.Equal(ResponseStatus.Failed, Ask(rig, malformed, ""));
        // The same well-formed request now succeeds and echoes 3, its first field.
        Assert.Equal(ResponseStatus.Success, Ask(rig, "3;x;-1;1", "3"));
    }

    // 4 required players; one spot is held for the owner (mst.userId 7) until they ask or the time limit (30 s) passes;
    // queued parties hold their spots for 15 s.
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void FreeSpotsKeepOneForTheOwnerUntilTheyJoinOrTimeRunsOut(bool ownerJoins)
    {
        // A MultiplayRoom server starts without options and gets them from the
        // RemoteCreateRoomForClient message below, which names 7 as owner.
        Mst.Args.Set(Mst.Args.Names.MultiplayRoom, true);
        var rig = new ServerRig().StartMaster().StartGameServer();
        Assert.True(EngineHost.RunUntil(() => rig.Registered, 3));
        var options = new RoomOptions { Name = "Paint 4", RoomIp = "127.0.0.1", RoomPort = 9200, MaxConnections = 4 };
        options.CustomOptions.Set("roomMode", "CTF");
        options.CustomOptions.Set("mst.roomIsPublic", true);
        options.CustomOptions.Set("mst.userId", 7);
        rig.Room.Peer.SendMessage(MstOpCodes.RemoteCreateRoomForClient, options);
        Assert.True(EngineHost.RunUntil(() => rig.ModeReady, 8));
        int parties = 0;
        rig.Server.PartyJoinRequested += () => parties++;

        // A request for 3 spots in its last field, with a non-negative third field, raises
        // PartyJoinRequested once. Three of four spots are now taken and the last is held for
        // owner 7, so a single player 2 is refused.
        Assert.Equal(ResponseStatus.Success, Ask(rig, "1;;5;3"));
        Assert.Equal(1, parties);
        Assert.Equal(ResponseStatus.Failed, Ask(rig, "2;;-1;1"));
        if (ownerJoins)
        {
            // The owner's request takes its held spot, bringing the queue to 3 + 1 = 4 and
            // refusing player 2 again. After 15.1 s the queued entries have expired.
            Assert.Equal(ResponseStatus.Success, Ask(rig, "7;;-1;1"));
            Assert.Equal(4, rig.Server.JoinQueueCount);
            Assert.Equal(ResponseStatus.Failed, Ask(rig, "2;;-1;1"));
            EngineHost.Run(15.1f);
        }
        else
        {
            // After 15.1 s the party's spots are free, but a request for 4 is still refused while
            // the owner's spot stays held. The wait then runs past 30.1 s.
            EngineHost.Run(15.1f);
            Assert.Equal(ResponseStatus.Failed, Ask(rig, "2;;-1;4"));
            EngineHost.RunUntil(() => Time.time > 30.1f, 20);
        }
        // Either way the queue ends empty and all four spots can be taken by one request.
        Assert.Equal(0, rig.Server.JoinQueueCount);
        Assert.Equal(ResponseStatus.Success, Ask(rig, "2;;-1;4"));
    }

    // A closed room (pushed to the master, retried when the master fails to save) refuses unless mid-game join is on;
    // an outdated server refuses; so does a room that is about to be destroyed for inactivity.
    [Fact]
    public void ClosedOutdatedOrSoonDestroyedRoomsRefuse()
    {
        // An inactivity timeout of 25 sets when the empty room starts refusing joins near its end.
        Mst.Args.Set(Mst.Args.Names.RoomInactiveTimeout, 25);
        var rig = PublicRoom();
        int failedSaves = 0;
        // The master fails the first SaveRoomOptions and hands saving back to the rooms module.
        // The closed state therefore reaches the master's room only through a retry.
        rig.Master.RegisterMessageHandler(MstOpCodes.SaveRoomOptions, m =>
        {
            failedSaves++;
            rig.Rooms.Initialize(rig.Master); // the master's rooms module takes the next save
            m.Respond("Busy", ResponseStatus.Failed);
        });

        // Closing the room saves gameInProgress. After 0.2 s exactly one save has failed and the
        // retried save has landed.
        rig.Server.CloseRoom(true);
        EngineHost.Run(0.2f);
        Assert.Equal(1, failedSaves);
        Assert.True(rig.Room.Options.CustomOptions.AsBool("gameInProgress"));
        Assert.Equal(ResponseStatus.Failed, Ask(rig, "2;;-1;1"));
        // Turning on mid-game join in the mode info and telling the server lets the closed room
        // accept again.
        rig.Game.GameMode.ModeInfo.Set("_midGameJoin", true);
        rig.Server.UpdateMidGameJoinState(true);
        Assert.Equal(ResponseStatus.Success, Ask(rig, "2;;-1;1"));

        // Message 106 carrying "False" makes the next request fail, and sending "True" makes
        // requests succeed again.
        rig.Room.Peer.SendMessage(106, "False");
        EngineHost.Step();
        Assert.Equal(ResponseStatus.Failed, Ask(rig, "3;;-1;1"));
        rig.Room.Peer.SendMessage(106, "True");
        EngineHost.Step();
        Assert.Equal(ResponseStatus.Success, Ask(rig, "3;;-1;1"));

        // Sixteen seconds later the room, with no connected player, has not quit but already
        // refuses new requests.
        EngineHost.Run(16f);
        Assert.False(Application.quitRequested);
        Assert.Equal(ResponseStatus.Failed, Ask(rig, "4;;-1;1"));
    }
}
