using System;
using System.Globalization;
using System.Reflection;
using UnityEngine;
using Xsolla.Core;
using Xunit;

// A moderator voice-bans a player; the target's client stores the ban with its expiry and syncs its state.
// The game server is a host here: the target is the host's own (local) player, so its client part runs in this process.
public class SocialVoiceBanTests : EngineTest
{
    private readonly SocialWorld _world;
    private readonly SocialClient _client;
    private readonly XsollaAccount _bob;
    private readonly Player _target, _moderator;

    public SocialVoiceBanTests()
    {
        XsollaBackend.Reset();
        _world = new SocialWorld(host: true);
        _client = new SocialClient(banDays: 3);
        _bob = _client.SignIn("bob");
        var mod = XsollaBackend.Register("mod", "pw");
        XsollaBackend.SetAttribute(mod.Id, "Moderator", "True");
        _target = _world.Join(_bob, clientId: 0);
        _moderator = _world.Join(mod);
    }

    private BanVoiceButton CardButton(Player local)
    {
        var button = SocialWorld.Button<BanVoiceButton>("BanVoice");
        button.Init(local, _target);
        button.UpdateInteractableState();
        return button;
    }

    [Fact]
    public void ModeratorHoldsBanVoiceAndTheTargetStoresAndSyncsTheBan()
    {
        VoiceChatPlayer voice = null;
        EngineHost.Build(() => voice = new GameObject("VoiceChat").AddComponent<VoiceChatPlayer>().Set("_player", _target));
        EngineHost.Step();
        var button = CardButton(_moderator);

        SocialWorld.Hold(button);

        var lastLogin = DateTime.Parse(_bob.ToUserInfo().last_login).ToUniversalTime();
        var expiry = lastLogin.AddDays(3).Date.ToString(CultureInfo.InvariantCulture);
        Assert.True(XsollaBackend.TryGetAttribute(_bob.Id, "VoiceBan", out var stored));
        Assert.Equal(expiry, stored);
        Assert.True(_client.Violations.HasVoiceBan);
        Assert.False(voice.enabled); // the voice chat was disposed

        // The owner's ViolationsChanged handler sends the state to the server, which passes it to every client.
        _target.Network.UpdateViolationsInfo();
        Assert.True(_target.Network.HasVoiceBan);
        button.UpdateInteractableState();
        Assert.False(button.Interactable);
    }

    [Fact]
    public void OnlyThePlayersOwnClientSendsItsVoiceBanState()
    {
        _target.Network.Set("_hasVoiceBan", true);

        _world.Net.ActAsClientProcess(_moderator.OwnerClientId, () => typeof(NetworkPlayer)
            .GetMethod("SetViolationsInfoServerRpc", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(_target.Network, new object[] { false }));

        Assert.True(_target.Network.HasVoiceBan);
    }

    [Fact]
    public void OnlyAModeratorCanBan()
    {
        var plain = _world.Join(XsollaBackend.Register("plain", "pw"));

        SocialWorld.Hold(CardButton(plain));
        XsollaBackend.SetAttribute(_moderator.Network.XsollaID, "Moderator", "False");
        _moderator.Network.BanServerRpc(_target.OwnerClientId);
        EngineHost.Run(0.5f);

        Assert.False(XsollaBackend.TryGetAttribute(_bob.Id, "VoiceBan", out _));
        Assert.False(_client.Violations.HasVoiceBan);
    }

    [Fact]
    public void AStoredBanHoldsUntilItExpires()
    {
        string now = DateTime.UtcNow.ToString(CultureInfo.InvariantCulture);
        string past = DateTime.UtcNow.AddDays(-1).ToString(CultureInfo.InvariantCulture);
        string future = DateTime.UtcNow.AddDays(2).Date.ToString(CultureInfo.InvariantCulture);
        Assert.False(new ViolationsInfo(now, new UserBan(past, 3)).IsBanActive);
        Assert.False(new ViolationsInfo(now).IsBanActive);
        var info = new ViolationsInfo(now, new UserBan(future, 3));
        Assert.True(info.IsBanActive);
        info.AddBan(new UserBan());
        Assert.False(info.IsBanActive);

        // At login the stored ban is read back: an active one stays, an expired one is cleared.
        _client.SignOut();
        XsollaBackend.SetAttribute(_bob.Id, "VoiceBan", future);
        _client.SignIn("bob");
        Assert.True(_client.Violations.HasVoiceBan);

        _client.SignOut();
        XsollaBackend.SetAttribute(_bob.Id, "VoiceBan", past);
        _client.SignIn("bob");
        Assert.False(_client.Violations.HasVoiceBan);
    }
}
