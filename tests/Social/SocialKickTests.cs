/*
 * Checks kicks against a fake Xsolla backend that is reset before each test. Accounts are
 * registered there and may be given a "Moderator" attribute set to "True". A kick can come from
 * the player card's KickButton held by a moderator, from a direct KickServerRpc, from too many
 * team kills, or from a rewrite of an identity value after its first write. After a kick, the
 * room's AskToJoin returns Failed for the kicked Xsolla id. The file also checks that deleting
 * every inventory is limited to moderators, and that a kicked host sees the message, stops
 * listening and returns to the start scene.
 */
using System.Collections.Generic;
using MasterServerToolkit.Networking;
using UnityEngine;
using Xsolla.Core;
using Xunit;

// A player is kicked (moderator, team kills, anti-cheat) and the room refuses the kicked Xsolla id.
public class SocialKickTests : EngineTest
{
    /// <summary>
    /// xUnit builds a new instance for each test, so the reset runs before every test and no
    /// accounts or attributes carry over between tests.
    /// </summary>
    public SocialKickTests() => XsollaBackend.Reset();

    /// <summary>
    /// The moderator flag is stored as the string attribute "True"; other accounts get no attribute
    /// at all.
    /// </summary>
    private static XsollaAccount User(string name, bool moderator = false)
    {
        var account = XsollaBackend.Register(name, "pw");
        if (moderator) XsollaBackend.SetAttribute(account.Id, "Moderator", "True");
        return account;
    }

    /// <summary>
    /// The button is set up as the player card does it: first given the local and target players,
    /// then its interactable state is computed from them.
    /// </summary>
    private static KickButton CardButton(Player local, Player target)
    {
        var button = SocialWorld.Button<KickButton>("Kick");
        button.Init(local, target);
        button.UpdateInteractableState();
        return button;
    }

    [Fact]
    public void ModeratorHoldsKickAndTheRoomRefusesTheKickedId()
    {
        var room = new SocialRoom(SocialWorld.NewRatingInfo());
        var mod = User("mod", moderator: true);
        var cheater = User("cheater");
        var other = User("other");
        var modPlayer = room.Join(mod);
        var target = room.Join(cheater);

        // After the moderator's hold, a join request with the kicked id fails, while one from an
        // unkicked account still succeeds.
        SocialWorld.Hold(CardButton(modPlayer, target));

        Assert.Equal(ResponseStatus.Failed, room.AskToJoin(7, cheater.Id));
        Assert.Equal(ResponseStatus.Success, room.AskToJoin(8, other.Id));
    }

    [Fact]
    public void OnlyAModeratorCanKick()
    {
        var room = new SocialRoom(SocialWorld.NewRatingInfo());
        var a = User("a");
        var b = User("b");
        var pa = room.Join(a);
        var pb = room.Join(b);

        // The hold by a non-moderator does nothing. The direct RPC afterwards skips the button, so
        // the server-side moderator check is the one being tested.
        SocialWorld.Hold(CardButton(pa, pb));
        XsollaBackend.SetAttribute(a.Id, "Moderator", "False");
        pa.Network.KickServerRpc(pb.OwnerClientId, KickSource.Moderator);
        // Half a second lets the server's pending work run before the join is asked.
        EngineHost.Run(0.5f);

        Assert.Equal(ResponseStatus.Success, room.AskToJoin(7, b.Id));
    }

    [Fact]
    public void OnlyAModeratorDeletesEveryonesInventory()
    {
        var world = new SocialWorld();
        var player = world.Join(User("player"));
        var mod = world.Join(User("mod", moderator: true));
        Paintball_Pod pod = null;
        // The pod is built through EngineHost.Build. After the moderator's request it compares
        // equal to null, which is how Unity reports a destroyed object.
        EngineHost.Build(() => pod = EquipmentScene.Pod(new GameObject("Pod")));

        player.Network.DeleteAllInventoryServerRpc();
        EngineHost.Step();
        Assert.True(pod != null);

        mod.Network.DeleteAllInventoryServerRpc();
        EngineHost.Step();
        Assert.True(pod == null);
    }

    [Fact]
    public void TeamKillsOverTheThresholdAndRewrittenIdentityKick()
    {
        var room = new SocialRoom(SocialWorld.NewRatingInfo());
        var kicked = new List<(string, NetworkPlayer)>();
        // Each player writes its UGS id and height once at join, so the later writes in this test
        // count as rewrites. PlayerKicked records the player's name in the order the kicks happen.
        Player Joined(string name)
        {
            var player = room.Join(User(name));
            player.Network.NetworkUGSID.Value = "ugs-" + name;
            player.Network.NetworkHeight.Value = 1.8f;
            player.Network.PlayerKicked += p => kicked.Add((name, p));
            return player;
        }
        var shooter = Joined("shooter");
        var nick = Joined("nick");
        var xsolla = Joined("xsolla");
        var ugs = Joined("ugs");
        var height = Joined("height");
        Assert.Empty(kicked); // the first write of each value is allowed

        // Two team kills cause no kick. Each of the next two raises PlayerKicked, which puts
        // "shooter" in the list twice.
        shooter.Network.AddTeamKill();
        shooter.Network.AddTeamKill();
        Assert.Empty(kicked);
        shooter.Network.AddTeamKill();
        shooter.Network.AddTeamKill();
        // Each rewrite of the nickname, Xsolla id, UGS id or height kicks its player once, in the
        // order written.
        nick.Network.NetworkNickname.Value = "someone else";
        xsolla.Network.NetworkXsollaID.Value = "00000000-0000-0000-0000-000000000042";
        ugs.Network.NetworkUGSID.Value = "ugs-other";
        height.Network.NetworkHeight.Value = 1.2f;

        Assert.Equal(new[] { "shooter", "shooter", "nick", "xsolla", "ugs", "height" }, kicked.ConvertAll(k => k.Item1));
        Assert.Equal(ResponseStatus.Failed, room.AskToJoin(7, shooter.Network.XsollaID));
        // The refused id is the one written over the original, so the kick applies to the identity
        // the player reported last.
        Assert.Equal(ResponseStatus.Failed, room.AskToJoin(8, "00000000-0000-0000-0000-000000000042"));
    }

    [Fact]
    public void TheKickedClientLeavesTheModeAndSeesThePlayerDataMessage()
    {
        // The host's own player is client 0, so the kicked client side runs in this process.
        var world = new SocialWorld(host: true);
        var client = new SocialClient();
        var local = world.Join(User("me"), clientId: 0);
        var viewer = client.Viewer(local);

        local.Network.Kick(KickSource.TeamKills);
        EngineHost.Step();
        // One step is enough to show the message. The extra second then lets the network shut down
        // and the start scene load.
        Assert.Equal("Kicked for team kills", SocialClient.ShownText(viewer));
        EngineHost.Run(1f);

        Assert.False(world.Net.IsListening);
        Assert.Equal(SocialClient.StartScene, UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
    }
}
