/*
 * Drives the room admin panel through a fixture that switches between server and client roles,
 * either pressing panel buttons or sending server RPCs directly. Each test then compares the
 * server room info, the panel's network values, the client's mirrored info and the shown text.
 * Room() builds one client and initialises its panel interactor before switching to the server and
 * running until spawned, and every test starts from that state. The tests cover step sizes, the
 * admin-only check, clamping at the bounds, and a max player count that follows connected players
 * and is stored in the master room options.
 */
using UnityEngine;
using Xunit;

// The admin presses a setting on the admin panel; the server clamps and applies it, every client mirrors it.
public class AdminSettingsTests : EngineTest
{
    /// <summary>
    /// The panel interactor is initialised while still acting as the client, and only then is the
    /// fixture switched to the server and run until spawned, so the server-side panel and info
    /// objects exist when the tests read them.
    /// </summary>
    private static (RoomFixture room, RoomFixture.Client client) Room()
    {
        var room = new RoomFixture();
        var client = room.AddClient();
        client.Panel.InitServerInteractor();
        room.AsServer();
        room.RunUntilSpawned();
        return (room, client);
    }

    [Fact]
    public void PressedSettingIsAppliedOnTheServerAndMirroredByTheClient()
    {
        var (room, client) = Room();
        // The waiting time starts at 60 in the panel view.
        Assert.Equal("60", client.WaitingTime.Get<TMPro.TMP_Text>("_view").text);

        // One plus press takes the waiting time from 60 to 70, and one minus press leaves the fire
        // rate at 9.5.
        RoomFixture.Client.Press(client.WaitingTime, "_plus");
        RoomFixture.Client.Press(client.FireRate, "_minus");
        client.FriendlyFire.Get<UnityEngine.UI.Toggle>("_toggle").isOn = true;

        // No engine step runs between the presses and these asserts, so the server, the panel
        // values and the client copy are all expected to be updated already.
        Assert.Equal(70f, room.ServerInfo.InRoomWaitingTime);
        Assert.Equal(70, room.PanelServer.WaitingTime.Value);
        Assert.Equal(70f, client.Info.InRoomWaitingTime);
        Assert.Equal("70", client.WaitingTime.Get<TMPro.TMP_Text>("_view").text);
        Assert.Equal(9.5f, room.ServerInfo.FireRate);
        Assert.Equal(9.5f, client.Info.FireRate);
        Assert.True(room.ServerInfo.FriendlyFire);
        Assert.True(client.Info.FriendlyFire);
    }

    [Fact]
    public void ASettingSentByAPlayerWhoIsNotTheAdminIsRefused()
    {
        var (room, _) = Room();
        // The first player to join becomes the admin, once one step has run.
        var admin = room.Join();
        var other = room.Join();
        EngineHost.Step();
        Assert.Equal(admin, room.Admin.AdminId);

        // ActAsClientProcess makes the RPC arrive as if sent by the second player, so the request
        // for 5 is refused and the hit count stays at 1 on both the panel and the room info.
        room.ServerNet.ActAsClientProcess(other, () => room.PanelServer.UpdateHitCountServerRpc(5));
        Assert.Equal(1, room.PanelServer.HitCount.Value);
        Assert.Equal(1, room.ServerInfo.HitCount);

        room.ServerNet.ActAsClientProcess(admin, () => room.PanelServer.UpdateHitCountServerRpc(5));
        Assert.Equal(5, room.PanelServer.HitCount.Value);
    }

    [Fact]
    public void SettingsStopAtTheirBounds()
    {
        var (room, client) = Room();

        // Five plus presses would take the waiting time from 60 past 90, but it stops at 90. The
        // fire rate stops at 12 and is shown with one decimal, as "12.0".
        for (int i = 0; i < 5; i++) RoomFixture.Client.Press(client.WaitingTime, "_plus");
        for (int i = 0; i < 5; i++) RoomFixture.Client.Press(client.FireRate, "_plus");

        Assert.Equal(90f, room.ServerInfo.InRoomWaitingTime);
        Assert.Equal(90f, client.Info.InRoomWaitingTime);
        Assert.Equal(12f, room.ServerInfo.FireRate);
        Assert.Equal("12.0", client.FireRate.Get<TMPro.TMP_Text>("_view").text);
    }

    [Fact]
    public void MaxPlayersStaysAtLeastTheConnectedPlayersRoundedUpToEvenAndIsSavedOnTheMaster()
    {
        var (room, client) = Room();
        // The master-side room is re-read on each call, so each assert sees the current
        // MaxConnections.
        int MasterMax() => room.Rooms.GetRoom(room.Room.RoomId).Options.MaxConnections;

        // A request for 1 ends up as 2, the next even number.
        room.PanelServer.UpdateMaxPlayersServerRpc(1);
        EngineHost.Step();
        Assert.Equal(2, room.PanelServer.MaxPlayers.Value);
        Assert.Equal(2, MasterMax());

        // With three more players joined, RequiredPlayers becomes 4 on both the server and the
        // client, and the master max follows.
        room.Join();
        room.Join();
        room.Join();
        EngineHost.Step();
        Assert.Equal(4, room.ServerInfo.RequiredPlayers);
        Assert.Equal(4, client.Info.RequiredPlayers);
        Assert.Equal(4, MasterMax());

        RoomFixture.View(client.Net);
        // On the client, a minus press from 4 leaves the value at 4, since it would go below the
        // connected players.
        RoomFixture.Client.Press(client.MaxPlayers, "_minus");
        Assert.Equal(4, client.MaxPlayers.Value);
        // A plus press moves the value by 2 to keep it even, and the server and master store 6
        // after the switch back and one step.
        RoomFixture.Client.Press(client.MaxPlayers, "_plus");
        room.AsServer();
        EngineHost.Step();
        Assert.Equal(6, room.PanelServer.MaxPlayers.Value);
        Assert.Equal(6, MasterMax());
    }
}
