/*
 * Checks the master's info queries and the lobby views that show their results, each against a
 * master, lobby client and room processes built through MasterWorld. Ask sends one operation code
 * with a string payload over a given socket and pumps the engine until the reply callback fires,
 * then returns its status and message. Text makes a TextMeshPro label whose starting text is the
 * template a view fills in. The constructor resets XsollaBackend so each test starts from the same
 * backend state.
 */
using System.Collections.Generic;
using MasterServerToolkit.MasterServer;
using MasterServerToolkit.Networking;
using TMPro;
using UnityEngine;
using Xsolla.Core;
using Xunit;

// G5 and the G2 rooms counter: the master's info queries and the lobby's status displays.
public class MasterQueriesTests : EngineTest
{
    public MasterQueriesTests() => XsollaBackend.Reset();

    /// <summary>
    /// The answer is a nullable tuple so RunUntil can tell when the reply has arrived; if none
    /// comes within the limit of 1, answer.Value throws and the test fails there.
    /// </summary>
    private static (ResponseStatus Status, IIncomingMessage Message) Ask(IClientSocket socket, ushort opCode, string data = "")
    {
        (ResponseStatus, IIncomingMessage)? answer = null;
        socket.SendMessage(MessageHelper.Create(opCode, data), (s, r) => answer = (s, r));
        EngineHost.RunUntil(() => answer != null, 1);
        return answer.Value;
    }

    /// <summary>
    /// The GameObject is named after the template text, and the same text is the label's initial
    /// value that the counter or view rewrites.
    /// </summary>
    private static TMP_Text Text(string text)
    {
        var view = new GameObject(text).AddComponent<TextMeshProUGUI>();
        view.text = text;
        return view;
    }

    [Fact]
    public void LobbyShowsPlayersOnlineAsPeersLessRoomsSpawnersAndHealthCheckAndTheMasterPing()
    {
        // The lobby client is built before the master here, as in every test that uses both,
        // because the master's constructor expects the client's objects to exist already.
        var client = new LobbyClient(MasterWorld.AllModes());
        new MasterWorld().AddSpawner(_ => { });
        new RoomProcess(MasterWorld.Room("Room", GameMode.Modes.CTF));
        // The loopback address gets a ping time of 42, which MasterPingView renders as "Ping: 42
        // ms.".
        Ping.Times["127.0.0.1"] = 42;
        client.EnterLobby();
        TMP_Text online = null, ping = null;
        EngineHost.Build(() =>
        {
            online = Text("Online: #");
            online.gameObject.AddComponent<OnlinePlayersCounter>().Set("_text", online).Set("_numberSymbol", '#').Set("_updateDelay", 5f);
            ping = Text("Ping:");
            ping.gameObject.AddComponent<MasterPingView>().Set("_text", ping).Set("_updateDelay", 1f);
        });
        EngineHost.Run(1.5f);

        // The online count is peers less rooms, spawners and health check: four peers (lobby
        // client, health-check connector, spawner, room) minus one room, one spawner and one
        // health-check connection leaves 1. The "#" symbol is replaced by " 1 ", spaces included.
        Assert.Equal(("Online:  1 ", "Ping: 42 ms."), (online.text, ping.text));
    }

    [Fact]
    public void RoomUpdatesItsOnlineCountAndBadUpdatesAreErrors()
    {
        var world = new MasterWorld();
        var room = new RoomProcess(MasterWorld.Room("Room", GameMode.Modes.CTF));
        // The update payload is three colon-separated fields, with the room id second and the
        // player count third.
        var update = (ushort)OperationCodes.UpdateServerOnlinePlayers;

        Assert.Equal(ResponseStatus.Success, Ask(room.Socket, update, $"x:{room.RoomId}:3").Status);
        // An empty second field is rejected with the room-id error message.
        var noRoom = Ask(room.Socket, update, "x::3");
        Assert.Equal((ResponseStatus.Error, "Room id is null or empty!"), (noRoom.Status, noRoom.Message.AsString()));
        // An empty third field is rejected with the player-count error message.
        var noCount = Ask(room.Socket, update, $"x:{room.RoomId}:");
        Assert.Equal((ResponseStatus.Error, "Players count is null or empty!"), (noCount.Status, noCount.Message.AsString()));
        // Room 77 is not registered, so the master replies with an error whose text begins with
        // its exception prefix.
        var unknown = Ask(room.Socket, update, "x:77:2");
        Assert.Equal(ResponseStatus.Error, unknown.Status);
        Assert.StartsWith("Exception occured!", unknown.Message.AsString());
        // Only the first, valid update changed the room; the three failing requests left its
        // online count at 3.
        Assert.Equal(3, world.Rooms.GetRoom(room.RoomId).OnlineCount);
    }

    [Fact]
    public void MasterAnswersTimeSpamCountHealthAndNotHandledForItsOtherCodes()
    {
        new MasterWorld();
        var socket = new RoomProcess(MasterWorld.Room("Room", GameMode.Modes.CTF)).Socket;
        // Two seconds of engine time pass before the time query, so the master time read back
        // falls between 2 and 2.2.
        EngineHost.Run(2);

        var time = Ask(socket, (ushort)OperationCodes.GetMasterTime);
        Assert.Equal(ResponseStatus.Success, time.Status);
        // The reply is parsed with the invariant culture so the decimal point reads the same under
        // any locale.
        Assert.InRange(float.Parse(time.Message.AsString(), System.Globalization.CultureInfo.InvariantCulture), 2f, 2.2f);
        Assert.Equal(1, Ask(socket, (ushort)OperationCodes.SpamTest).Message.AsInt());
        // Each SpamTest reply counts up by one: the first returns 1 and the second 2.
        Assert.Equal(2, Ask(socket, (ushort)OperationCodes.SpamTest).Message.AsInt());
        Assert.Equal(ResponseStatus.Success, Ask(socket, (ushort)OperationCodes.HealthCheckup).Status);
        // The master answers this code with NotHandled rather than Success.
        Assert.Equal(ResponseStatus.NotHandled, Ask(socket, (ushort)OperationCodes.CheckOptionsMessage).Status);
    }

    // The lobby's rooms counter asks for rooms per mode ("n;n;…") and fills in total, public and ranked counts.
    [Fact]
    public void RoomsCounterShowsTotalPublicAndRankedCountsPerMode()
    {
        var client = new LobbyClient(MasterWorld.AllModes());
        new MasterWorld();
        new RoomProcess(MasterWorld.Room("a", GameMode.Modes.CTF));
        new RoomProcess(MasterWorld.Room("b", GameMode.Modes.CTF, port: 8101));
        new RoomProcess(MasterWorld.Room("c", GameMode.Modes.MIVOBEXRanked, port: 8102));
        client.EnterLobby();
        TMP_Text total = null, pub = null, ranked = null;
        EngineHost.Build(() =>
        {
            (total, pub, ranked) = (Text("Rooms: #"), Text("CTF # KOTH #"), Text("Ranked #"));
            new GameObject("Counter").AddComponent<RoomsCounter>().Set("_countView", total).Set("_countSymbol", '#').Set("_updateDelay", 5f)
                .Set("_publicCount", new RoomsCounter.ModesCountView { View = pub, Order = new List<GameMode.Modes> { GameMode.Modes.CTF, GameMode.Modes.KOTH } })
                .Set("_rankedCount", new RoomsCounter.ModesCountView { View = ranked, Order = new List<GameMode.Modes> { GameMode.Modes.MIVOBEXRanked } });
        });
        EngineHost.Run(1.5f);

        // Three rooms in total; in the public view the "#" marks follow the Order list, so CTF
        // gets 2 and KOTH 0, and the one ranked room fills the ranked view.
        Assert.Equal(("Rooms: 3", "CTF 2 KOTH 0", "Ranked 1"), (total.text, pub.text, ranked.text));
    }
}
