/*
 * Starts a host whose master interactor has joined a room described only by properties: whether
 * the room is public and whether it was private. It then adds a NetworkPlayer and checks whether a
 * time-scale request, sent as from a remote client or from the host itself, changes
 * Time.timeScale.
 */
using MasterServerToolkit.MasterServer;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using Xunit;

// A player's time-scale change is relayed to the other clients, only in a private or custom room.
public class TimeScaleTests : EngineTest
{
    /// <summary>
    /// remote is a transport client id different from the host's LocalClientId. The tests use it as
    /// the requester when the change is expected to apply on this machine.
    /// </summary>
    private static NetworkPlayer Player(bool roomIsPublic, bool roomWasPrivate, out ulong remote)
    {
        NetworkManager net = null;
        NetworkPlayer player = null;
        EngineHost.Build(() =>
        {
            var host = new GameObject("Host");
            net = host.AddComponent<NetworkManager>();
            host.AddComponent<UnityTransport>();
            RoomFixture.AddMasterInteractor(host, RoomFixture.ModeInfo());
        });
        net.StartHost();
        // Only Properties matter to the assertions; Id, Address and Name are fixed values.
        var game = new GameInfoPacket { Id = 1, Address = "127.0.0.1:7777", Name = "4321" };
        game.Properties.Set("mst.roomIsPublic", roomIsPublic);
        game.Properties.Set("roomMode", "CTF");
        // The roomWasPrivate flag is added as a bare key, with no value.
        if (roomWasPrivate) game.Properties.Add("mst.roomWasPrivate");
        ClientMasterInteractor.Instance.ConnectTo(game, PlayerPrefabType.Player);
        remote = net.GetComponent<UnityTransport>().ConnectRemoteClient();
        EngineHost.Build(() =>
        {
            var go = new GameObject("Player");
            go.AddComponent<NetworkObject>();
            var data = go.AddComponent<PlayerData>();
            player = go.AddComponent<NetworkPlayer>();
            player.Data = data.Set("_player", go.AddComponent<Player>()).Set("_networkPlayer", player);
        });
        return player;
    }

    [Fact]
    public void RequestedTimeScaleReachesTheClientsOfAPrivateRoom()
    {
        var player = Player(roomIsPublic: false, roomWasPrivate: false, out var remote);

        player.TimeScaleChangeRequestServerRpc(remote, 0.5f);

        Assert.Equal(0.5f, Time.timeScale);
    }

    /// <summary>
    /// A public room that was never private stays at 1, and a public room that was private takes
    /// 0.25. A private room stays at 1 when the request names this client itself, because the
    /// requester is left unchanged.
    /// </summary>
    [Theory]
    [InlineData(true, false, false, 1f)]
    [InlineData(true, true, false, 0.25f)]
    [InlineData(false, false, true, 1f)]
    public void TimeScaleChangesOnlyInPrivateOrCustomRoomsAndNotForTheRequester(bool isPublic, bool wasPrivate, bool localRequest, float expected)
    {
        var player = Player(isPublic, wasPrivate, out var remote);

        player.TimeScaleChangeRequestServerRpc(localRequest ? NetworkManager.Singleton.LocalClientId : remote, 0.25f);

        Assert.Equal(expected, Time.timeScale);
    }
}
