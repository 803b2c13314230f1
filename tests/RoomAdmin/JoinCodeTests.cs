/*
 * Checks a private room's join code from three sides. The code the master generates becomes the
 * room name on both the master and the game server, and it shows on a client's admin panel. Only a
 * private room whose name is not already a code asks for one. Going public, whether pressed on the
 * client's panel or called straight on the server, opens the room on the master and disables the
 * admin controls.
 */
using UnityEngine;
using Xunit;

// A private room takes a join code from the master as its name; the admin makes the room public.
public class JoinCodeTests : EngineTest
{
    [Fact]
    public void PrivateRoomIsNamedWithTheMastersJoinCodeAndThePanelShowsIt()
    {
        var room = new RoomFixture();
        var client = room.AddClient();
        client.Panel.InitServerInteractor();
        room.AsServer();
        room.RunUntilSpawned();

        var code = room.PanelServer.JoinCode;
        // The pattern accepts four digits with a non-zero first digit, so any code from 1000 to
        // 9999.
        Assert.Matches("^[1-9][0-9]{3}$", code);
        Assert.Equal(code, room.Rooms.GetRoom(room.Room.RoomId).Options.Name);
        Assert.Equal(code, room.Room.Options.Name);
        Assert.Equal(code, client.JoinCodeView.text);
    }

    /// <summary>
    /// A private room already named 4321 keeps that name as its code, and a public room gets no
    /// code at all. In both cases the master's room name is left exactly as given.
    /// </summary>
    [Theory]
    [InlineData(false, "4321", "4321")]
    [InlineData(true, "Server 1a2b3c4", null)]
    public void OnlyAPrivateRoomWithoutACodeAsksTheMaster(bool isPublic, string name, string expected)
    {
        var room = new RoomFixture(isPublic, name);
        room.RunUntilSpawned();

        Assert.Equal(expected, room.PanelServer.JoinCode);
        Assert.Equal(name, room.Rooms.GetRoom(room.Room.RoomId).Options.Name);
    }

    // Pressed on this client's panel, or by another admin: the MadePublic variable hides this panel's settings too.
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void GoingPublicOpensTheRoomOnTheMasterAndHidesTheAdminSettings(bool pressedHere)
    {
        var room = new RoomFixture();
        var client = room.AddClient();
        client.Panel.InitServerInteractor();
        room.AsServer();
        room.RunUntilSpawned();
        // The waiting-time plus button is read through its private field and must be interactable
        // at first, so that the later assert shows going public turned it off.
        var plus = client.WaitingTime.Get<UnityEngine.UI.Button>("_plus");
        Assert.True(plus.interactable);

        if (pressedHere)
        {
            // The click runs while the client's NetworkManager is the current one, and the server
            // view is restored before the engine steps.
            RoomFixture.View(client.Net);
            client.GoPublic.onClick.Invoke();
            room.AsServer();
        }
        else room.PanelServer.GoPublicServerRpc();
        // One step is enough for the change to reach the master, the client's panel and the
        // client's game info.
        EngineHost.Step();

        var options = room.Rooms.GetRoom(room.Room.RoomId).Options;
        Assert.True(options.IsPublic);
        Assert.True(options.CustomOptions.AsBool("mst.roomIsPublic"));
        Assert.True(options.CustomOptions.Has("mst.roomWasPrivate"));
        Assert.False(plus.interactable);
        Assert.False(client.GoPublic.interactable);
        Assert.False(client.JoinSection.activeSelf);
        Assert.True(ClientMasterInteractor.Instance.GameInfo.Properties.AsBool("mst.roomIsPublic"));
    }
}
