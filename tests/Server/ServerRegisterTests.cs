/*
 * Covers the game server's start-up and shutdown. A room described by arguments registers on the
 * master with its derived options and starts its mode in the common room scene. A process launched
 * through a spawner takes the requester's options and notifies its owner. Several causes make the
 * server quit, and ServerLogger deletes log files beyond a limit.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using MasterServerToolkit.MasterServer;
using MasterServerToolkit.Networking;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

// The game server registers its room with the master and starts the mode; what makes it quit; old logs pruned.
public class ServerRegisterTests : EngineTest
{
    [Fact]
    public void RoomFromTheArgumentsIsRegisteredAndStartsTheModeInTheCommonRoom()
    {
        // The ranked, rank group and newbie arguments come back as room custom options.
        Mst.Args.Set(Mst.Args.Names.RoomIsRanked, true);
        Mst.Args.Set(Mst.Args.Names.RoomRankGroup, "Gold");
        Mst.Args.Set(Mst.Args.Names.RoomIsNewbie, true);
        var room = new RoomFixture(isPublic: true, roomName: "Paint 1");

        var options = room.Rooms.GetRoom(room.Room.RoomId).Options;
        Assert.Equal("Paint 1", options.Name);
        Assert.Equal("127.0.0.1", options.RoomIp);
        // The port is picked at start, so only its range is checked, and the transport must listen
        // on that same port.
        Assert.InRange(options.RoomPort, 8100, 65355);
        Assert.True(options.IsPublic);
        Assert.True(options.CustomOptions.AsBool("mst.roomIsPublic"));
        Assert.Equal(10, options.MaxConnections); // the mode's required players
        Assert.Equal("CTF", options.CustomOptions.AsString("roomMode"));
        Assert.True(options.CustomOptions.Has("ranked"));
        Assert.Equal("Gold", options.CustomOptions.AsString("rankGroup"));
        // 10 required players split across two teams give 5|5.
        Assert.Equal("5|5", options.CustomOptions.AsString("teamsSpots"));
        Assert.True(options.CustomOptions.Has("newbie"));
        Assert.True(options.CustomOptions.Has("spawnedProcess"));

        Assert.True(room.ServerNet.IsServer && room.ServerNet.IsListening);
        Assert.Equal(options.RoomPort, room.Transport.ConnectionData.Port);
        Assert.Equal(RoomFixture.CommonRoomScene, SceneManager.GetActiveScene().name);
        Assert.Same(room.ServerInfo, room.Game.GameMode.ModeInfo);
        // The mode's object is parented under the Game object.
        Assert.Same(room.Game.transform, room.Game.GameMode.transform.parent);
    }

    [Fact]
    public void SpawnedProcessRegistersWithTheTaskOptionsAndTellsItsOwner()
    {
        var rig = new ServerRig().StartMaster();
        MstProperties spawnArgs = null;
        // The spawner registers on its own client socket, and the event captures the arguments of
        // the spawn request it receives.
        ServerRig.OwnSocket(() =>
        {
            var go = new GameObject("Spawner");
            go.AddComponent<SpawnerBehaviour>().Set("region", "International").OnSpawnProcessRequestEvent += a => spawnArgs = a;
            UnityEngine.Object.DontDestroyOnLoad(go);
            EngineHost.Step();
        }, ServerRig.Client());
        // 0.2 s lets the spawner's registration reach the master before the spawn request is sent.
        EngineHost.Run(0.2f);

        var owner = ServerRig.Client();
        int registeredRoom = -1;
        owner.RegisterMessageHandler((ushort)OperationCodes.RoomRegistered, m => registeredRoom = m.AsInt());
        var request = new MstProperties();
        request.Add("mst.roomName", "Paint 7");
        request.Add("mst.roomIsPublic", true);
        request.Add("mst.roomMaxPlayers", 4);
        request.Add("roomMode", "KOTH");
        request.Add("ranked");
        request.Add("rankGroup", "Gold");
        request.Add("newbie");
        // The request goes out on owner's socket, so owner's peer id becomes the room's
        // mst.userId.
        ServerRig.OwnSocket(() => Mst.Client.Spawners.RequestSpawn(request, "International", (c, e) => { }), owner);
        EngineHost.RunUntil(() => spawnArgs != null, 1);

        // The spawn arguments are copied into Mst.Args, where the game server reads its start-up
        // arguments.
        foreach (var arg in spawnArgs.ToDictionary())
            Mst.Args.Set(arg.Key, arg.Value);
        rig.StartGameServer(null, GameMode.Modes.CTF, GameMode.Modes.KOTH);
        Assert.True(EngineHost.RunUntil(() => rig.Registered && rig.ModeReady, 8));

        var options = rig.Room.Options;
        Assert.Equal("Paint 7", options.Name);
        Assert.True(options.IsPublic);
        Assert.Equal(4, options.MaxConnections);
        Assert.Equal(owner.Peer.Id, options.CustomOptions.AsInt("mst.userId"));
        Assert.Equal("Gold", options.CustomOptions.AsString("rankGroup"));
        // Max players 4 split across two teams give 2|2.
        Assert.Equal("2|2", options.CustomOptions.AsString("teamsSpots"));
        Assert.True(options.CustomOptions.Has("newbie") && options.CustomOptions.Has("spawnedProcess"));
        Assert.Equal(GameMode.Modes.KOTH, rig.Game.GameMode.ModeName);
        // The owner's RoomRegistered message arrives one step after registration is seen.
        EngineHost.Step();
        Assert.Equal(rig.Room.RoomId, registeredRoom);
    }

    // The room quits when nobody is in it for the inactivity timeout, when the master asks it to, when the master
    // doesn't answer its health check, or when the master stops; a room in use or with a healthy master stays.
    [Theory]
    [InlineData("inactive")]
    [InlineData("destroyRequest")]
    [InlineData("healthCheckAnswered")]
    [InlineData("healthCheckRefused")]
    [InlineData("masterStops")]
    public void RoomQuits(string cause)
    {
        Mst.Args.Set(Mst.Args.Names.RoomName, "Paint 2");
        Mst.Args.Set(Mst.Args.Names.RoomMode, "CTF");
        Mst.Args.Set(Mst.Args.Names.RoomInactiveTimeout, 30);
        // For healthCheckRefused the master is started without HealthCheckup, so the server's
        // checks get no answer.
        var codes = ServerRig.AllCodes.Where(c => cause != "healthCheckRefused" || c != OperationCodes.HealthCheckup).ToList();
        // The added health checker asks the master every 0.05 through the server's connector.
        var rig = new ServerRig().StartMaster(codes).StartGameServer(go => go.AddComponent<ServerHealthCheckup>()
            .Set("_connector", go.GetComponent<ClientToMasterConnector>()).Set("_checkInterval", 0.05f));
        Assert.True(EngineHost.RunUntil(() => rig.ModeReady, 8));

        switch (cause)
        {
            // A connected player keeps the room alive past 35 s. After the player leaves, 29 s is
            // still within the 30 s timeout, and 2 more, 31 s in all, passes it. The server then
            // stops listening and drops its master connection.
            case "inactive":
                var player = rig.Join();
                EngineHost.Run(35);
                Assert.False(Application.quitRequested);
                rig.Transport.DisconnectRemoteClient(player);
                EngineHost.Run(29);
                Assert.False(Application.quitRequested);
                EngineHost.Run(2);
                Assert.False(rig.Net.IsListening);
                Assert.False(Mst.Connection.IsConnected);
                break;
            case "destroyRequest":
                rig.Room.Peer.SendMessage(MstOpCodes.RemoteDestroyRoomForClient);
                EngineHost.Step();
                break;
            case "masterStops":
                // Stopping the master is expected to make the server request quit without any
                // further step.
                rig.Master.StopServer();
                break;
            default:
                // Steps up to 100 times with 10 ms sleeps between, stopping early on quit, so many
                // 0.05 check intervals go by. Only the refused case must quit, and return skips
                // the shared assert below.
                for (int i = 0; i < 100 && !Application.quitRequested; i++)
                {
                    Thread.Sleep(10);
                    EngineHost.Step();
                }
                Assert.Equal(cause == "healthCheckRefused", Application.quitRequested);
                return;
        }
        Assert.True(Application.quitRequested);
    }

    [Fact]
    public void ServerLoggerKeepsTheNewestLogsUpToTheLimitAndLeavesOtherFiles()
    {
        // A fresh temporary folder holds the logs and is deleted in finally even when an assert
        // fails.
        var dir = Directory.CreateTempSubdirectory("logs-").FullName;
        try
        {
            File.WriteAllText(Path.Combine(dir, "server.cfg"), "");
            for (int i = 0; i < 5; i++)
            {
                File.WriteAllText(Path.Combine(dir, $"log{i}"), "");
                // The 30 ms pauses give each log a later write time than the one before, so log0
                // is oldest and log4 newest.
                Thread.Sleep(30);
            }
            // log4 is the current log file, and the limit is 3 logs.
            Mst.Args.Set("-logFile", Path.Combine(dir, "log4"));
            Mst.Args.Set(Mst.Args.Names.LogFilesLimit, 3);
            EngineHost.Build(() => new GameObject("Server").AddComponent<ServerLogger>());
            EngineHost.Step();

            // The two oldest logs are removed and three remain, while server.cfg, which is not a
            // log, is kept.
            Assert.Equal(new[] { "log2", "log3", "log4", "server.cfg" }, Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }
}
