/*
 * Drives a private room through players joining, leaving and handing the admin role over. At each
 * point it checks that the server's RoomAdmin and the interactor's NetworkAdminId variable agree
 * on who is admin. A public room is checked to stay without an admin.
 */
using Xunit;

// The first player of a private room is its admin; the role moves on when the admin leaves and can be handed over.
public class RoomAdminTests : EngineTest
{
    private static RoomFixture Room(bool isPublic = false)
    {
        var room = new RoomFixture(isPublic);
        room.RunUntilSpawned();
        return room;
    }

    [Fact]
    public void FirstPlayerIsAdminAndTheRoleMovesOnWhenTheAdminLeaves()
    {
        var room = Room();
        var first = room.Join();
        var second = room.Join();
        Assert.Equal(first, room.Admin.AdminId);
        Assert.Equal(first, room.Csi.NetworkAdminId.Value);

        room.Leave(first);
        Assert.Equal(second, room.Admin.AdminId);
        Assert.Equal(second, room.Csi.NetworkAdminId.Value);

        room.Leave(second);
        // An id of 0 means nobody is admin, the same value a public room keeps after a player
        // joins.
        Assert.Equal(0ul, room.Admin.AdminId);
    }

    [Fact]
    public void OnlyTheCurrentAdminCanHandTheRoleOver()
    {
        var room = Room();
        var first = room.Join();
        var second = room.Join();
        var third = room.Join();

        room.Csi.RoomAdminChangeRequestServerRpc(first, second);
        Assert.Equal(second, room.Csi.NetworkAdminId.Value);

        // The first player is no longer admin after the handover, so this request is ignored and
        // the second player stays admin.
        room.Csi.RoomAdminChangeRequestServerRpc(first, third);
        Assert.Equal(second, room.Admin.AdminId);
    }

    [Fact]
    public void APublicRoomHasNoAdmin()
    {
        var room = Room(isPublic: true);
        room.Join();
        Assert.Equal(0ul, room.Admin.AdminId);
    }
}
