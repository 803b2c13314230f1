/*
 * Tests how the master learns a player's identity and how it handles the XsollaSync message. The
 * first test checks that the client gets its peer id and the server GUID, and that MstUserXsolla
 * copies the Xsolla id, nickname and last login onto the peer. The other tests send XsollaSync
 * straight from a room socket and read the stored attributes back from XsollaBackend.
 */
using System;
using MasterServerToolkit.MasterServer;
using MasterServerToolkit.Networking;
using UnityEngine;
using Xsolla.Core;
using Xunit;

// The master learns who the player is; the master's daily login reset.
public class IdentityTests : EngineTest
{
    public IdentityTests() => XsollaBackend.Reset();

    [Fact]
    public void ClientGetsItsPeerIdAndSyncsItsXsollaIdentityAndNickname()
    {
        var client = new LobbyClient(MasterWorld.AllModes());
        var world = new MasterWorld();
        MstUserXsolla sync = null;
        EngineHost.Build(() => sync = client.Go.AddComponent<MstUserXsolla>().Set("_masterConnector", client.Connector)
            .Set("_mstXsollaLoginHappened", MasterWorld.SO<GameEvent>()));
        IPeer loggedIn = null;
        world.MstXsolla.PeerLoginHappened += p => loggedIn = p;
        client.EnterLobby();
        EngineHost.Run(2.5f);

        // Looks up the server-side peer for the client's own connection id.
        var peer = world.Server.GetPeer(Mst.Connection.Peer.Id);
        Assert.Equal((true, peer.Id), (client.UserId.Initialized, client.UserId.ID));
        Assert.Equal(world.Server.GetComponent<CustomMessageHandlers>().Get<string>("_guid"), client.UserId.GUID);
        Assert.True(sync.LoggedIn);
        Assert.Same(peer, loggedIn);
        var user = client.Auth.UserInfo;
        Assert.Equal((user.id, "player1", user.last_login), (peer.XsollaId, peer.Nickname, peer.LastLogin));

        client.Auth.UpdateUserInfoNickname("Splat");
        // The changed nickname is pushed to the master by calling OnXsollaNicknameChanged. Two
        // steps cover sending and handling it.
        sync.OnXsollaNicknameChanged();
        EngineHost.Step();
        EngineHost.Step();
        Assert.Equal("Splat", peer.Nickname);
    }

    private static void Sync(IClientSocket socket, string xsollaId, DateTime login)
    {
        // The payload is id|nick|login time in round-trip format. The two steps let the master
        // process it before the caller reads attributes.
        socket.SendMessage((ushort)Opcodes.XsollaSync, $"{xsollaId}|nick|{login:o}");
        EngineHost.Step();
        EngineHost.Step();
    }

    private static string Attribute(string id, string key) => XsollaBackend.TryGetAttribute(id, key, out var v) ? v : null;

    // A login a day or more after the stored LastLoginDate (or with none stored) writes it and resets the daily counters.
    [Theory]
    [InlineData(null, true)]
    [InlineData(-2, true)]
    [InlineData(-1, true)]
    [InlineData(0, false)]
    public void DailyResetOnTheFirstLoginOfADay(int? storedDaysAgo, bool reset)
    {
        new MasterWorld();
        var id = XsollaBackend.Register("player1", "secret").Id;
        // now is fixed and stored dates are offsets from it. The -1 case stores a login exactly
        // one day earlier, which already resets, while 0 stores the same instant and does not.
        var now = new DateTime(2026, 12, 10, 12, 0, 0, DateTimeKind.Utc);
        if (storedDaysAgo.HasValue) XsollaBackend.SetAttribute(id, "LastLoginDate", now.AddDays(storedDaysAgo.Value).ToString("o"));
        XsollaBackend.SetAttribute(id, "PickupDailySpawnAmount", "4");
        XsollaBackend.SetAttribute(id, "DislikesUsed", "2");
        var socket = new RoomProcess(MasterWorld.Room("r", GameMode.Modes.CTF)).Socket;

        Sync(socket, id, now);

        Assert.Equal(reset ? "0" : "4", Attribute(id, "PickupDailySpawnAmount"));
        Assert.Equal(reset ? "0" : "2", Attribute(id, "DislikesUsed"));
        // Without a reset the stored date stays as it was. storedDaysAgo is 0 in that case, so the
        // ?? 0 never applies.
        Assert.Equal(reset ? now.ToString("o") : now.AddDays(storedDaysAgo ?? 0).ToString("o"), Attribute(id, "LastLoginDate"));
    }

    // Each Xsolla id is processed once per 5 s: a second login right after is skipped.
    [Fact]
    public void SecondLoginOfTheSameUserWithinFiveSecondsIsSkipped()
    {
        new MasterWorld();
        var id = XsollaBackend.Register("player1", "secret").Id;
        var socket = new RoomProcess(MasterWorld.Room("r", GameMode.Modes.CTF)).Socket;
        var day = new DateTime(2026, 12, 10, 12, 0, 0, DateTimeKind.Utc);
        Sync(socket, id, day);
        XsollaBackend.SetAttribute(id, "DislikesUsed", "2");

        // A sync three days later would otherwise reset DislikesUsed. Its staying at 2, with the
        // old LastLoginDate, shows the second sync was skipped.
        Sync(socket, id, day.AddDays(3));

        Assert.Equal("2", Attribute(id, "DislikesUsed"));
        Assert.Equal(day.ToString("o"), Attribute(id, "LastLoginDate"));
    }
}
