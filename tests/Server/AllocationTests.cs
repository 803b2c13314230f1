/*
 * Exercises the master's allocation path. A client sends an allocation request with room options,
 * and the master answers with a status string and creates a matchmaker ticket in a queue named
 * after the region or dev mode. A server started with the MultiplayRoom argument then registers,
 * receives the requester's options and starts the mode they name. The tests also check the request
 * delay and that an allocation is stored under the server's address with owner and options. They
 * check that the old spawn system hands a request to the matchmaker only when allowed.
 */
using MasterServerToolkit.MasterServer;
using MasterServerToolkit.Networking;
using Unity.Services.Core;
using Unity.Services.Matchmaker;
using UnityEngine;
using Xunit;

// The master has a server allocated through the matchmaker; the allocated (Multiplay) server registers, gets the
// requested options from the master (RemoteCreateRoomForClient) and starts the mode they name.
public class AllocationTests : EngineTest
{
    private const ushort AllocationRequest = 31014;

    /// <summary>
    /// xUnit creates a new instance for each test, so every test starts with the Unity services
    /// state reset.
    /// </summary>
    public AllocationTests() => UnityServices.Reset();

    /// <summary>
    /// Sends the options as bytes and returns the response text. It waits up to 1 for the reply and
    /// returns null if none came.
    /// </summary>
    private static string Request(IClientSocket client, MstProperties options)
    {
        string answer = null;
        client.SendMessage(AllocationRequest, options.ToBytes(), (status, response) => answer = response.AsString());
        EngineHost.RunUntil(() => answer != null, 1);
        return answer;
    }

    private static MstProperties Options(string mode)
    {
        var options = new MstProperties();
        options.Add("mst.roomName", "Paint 9");
        options.Add("mst.roomIsPublic", true);
        options.Add("mst.roomMaxPlayers", 4);
        options.Add("roomMode", mode);
        return options;
    }

    [Fact]
    public void AllocatedServerRegistersAndStartsWithTheRequestersOptions()
    {
        // Region EU makes the ticket go to queue Main-EU.
        Mst.Args.Set(Mst.Args.Names.Region, "EU");
        var rig = new ServerRig().StartMaster();
        MatchmakerService.Instance.SetAllocation("127.0.0.1", 9100);
        var owner = ServerRig.Client();
        int registeredRoom = -1;
        // The owner is sent the room id once the allocated room registers.
        owner.RegisterMessageHandler((ushort)OperationCodes.RoomRegistered, m => registeredRoom = m.AsInt());

        Assert.Equal("Request created!", Request(owner, Options("KOTH")));
        Assert.Equal("Main-EU", MatchmakerService.Instance.LastQueueName);

        // The Multiplay server starts empty and waits for its options.
        Mst.Args.Set(Mst.Args.Names.MultiplayRoom, true);
        Mst.Args.Set(Mst.Args.Names.RoomPort, 9100);
        // CTF and KOTH are both available, and the received options pick KOTH.
        rig.StartGameServer(null, GameMode.Modes.CTF, GameMode.Modes.KOTH);
        Assert.True(EngineHost.RunUntil(() => rig.ModeReady, 8));

        Assert.Equal(GameMode.Modes.KOTH, rig.Game.GameMode.ModeName);
        Assert.Equal(9100, rig.Transport.ConnectionData.Port);
        var options = rig.Room.Options;
        Assert.Equal("Paint 9", options.Name);
        Assert.Equal(4, options.MaxConnections);
        Assert.Equal(owner.Peer.Id, options.CustomOptions.AsInt("mst.userId"));
        Assert.Equal(owner.Peer.Id, rig.Register.RoomOptions.CustomOptions.AsInt("mst.userId"));
        Assert.Equal(rig.Room.RoomId, registeredRoom);
        Assert.False(rig.Allocation.TryGetInfoForRoom("127.0.0.1:9100", out _));
    }

    [Fact]
    public void RequestsAreRateLimitedAndATicketWithoutServerTimesOut()
    {
        Mst.Args.Set(Mst.Args.Names.UseDevMode, true);
        var rig = new ServerRig().StartMaster();
        var client = ServerRig.Client();

        // Dev mode sends tickets to queue Main-Dev.
        Assert.Equal("Request created!", Request(client, Options("CTF")));
        Assert.Equal("Main-Dev", MatchmakerService.Instance.LastQueueName);
        // A second request right away is turned down by the request delay. After 5.1 s a third
        // request is accepted.
        Assert.Equal("Request delay active!", Request(client, Options("CTF")));
        EngineHost.Run(5.1f);
        // The first ticket had no allocation and leaves nothing for 9100. Only the third,
        // allocated at 9101, is stored, with this client as owner and CTF as mode.
        MatchmakerService.Instance.SetAllocation("127.0.0.1", 9101);
        Assert.Equal("Request created!", Request(client, Options("CTF")));

        Assert.False(rig.Allocation.TryGetInfoForRoom("127.0.0.1:9100", out _));
        Assert.True(rig.Allocation.TryGetInfoForRoom("127.0.0.1:9101", out var info));
        Assert.Equal(client.Peer.Id, info.OwnerId);
        Assert.Equal("CTF", info.Options.AsString("roomMode"));
    }

    // With the old spawn system the matchmaker is asked only when the spawners are full, and only if it is allowed to.
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void FullSpawnersHandTheSpawnRequestToTheMatchmakerWhenAllowed(bool multiplayOnLimit)
    {
        // UseOldSpawnSystem routes RequestSpawn through the spawners. UseMultiplayOnRoomLimit, set
        // only in the true case, allows the hand-over to the matchmaker.
        Mst.Args.Set(Mst.Args.Names.UseOldSpawnSystem, true);
        if (multiplayOnLimit) Mst.Args.Set(Mst.Args.Names.UseMultiplayOnRoomLimit, true);
        var rig = new ServerRig().StartMaster();
        MatchmakerService.Instance.SetAllocation("127.0.0.1", 9102);
        var client = ServerRig.Client();

        string error = null;
        var answered = false;
        // The request is sent on the client's socket so the master records that client as owner.
        // The callback stores the error and marks the answer.
        ServerRig.OwnSocket(() => Mst.Client.Spawners.RequestSpawn(Options("KOTH"), "International", (c, e) => (answered, error) = (true, e)), client);
        EngineHost.RunUntil(() => answered, 1);

        // When allowed, there is no error and an allocation for 9102 is owned by the client with
        // mode KOTH. When not allowed, the quoted error comes back and nothing is stored.
        Assert.Equal(multiplayOnLimit ? null : "No spawner can take the request", error);
        Assert.Equal(multiplayOnLimit, rig.Allocation.TryGetInfoForRoom("127.0.0.1:9102", out var info));
        if (multiplayOnLimit)
        {
            Assert.Equal(client.Peer.Id, info.OwnerId);
            Assert.Equal("KOTH", info.Options.AsString("roomMode"));
        }
    }
}
