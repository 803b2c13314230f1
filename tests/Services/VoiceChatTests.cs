using System.Collections.Generic;
using TMPro;
using Unity.Netcode;
using Unity.Services.Authentication;
using Unity.Services.Core;
using Unity.Services.Vivox;
using UnityEngine;
using Xsolla.Core;
using Xunit;

// Voice chat (Vivox). As written, VoiceChat.PlatformNotSupported is true on every platform, so the client's voice
// chat disposes itself: no UGS/Vivox sign-in after the Xsolla login, the match player's voice part requests no channel
// and joins nothing, the device dropdown saves nothing. The server still answers a channel request with its room channel.
public class VoiceChatTests : EngineTest
{
    private readonly SocialWorld _world;
    private readonly SocialClient _client;
    private VoiceChat _voiceChat;

    public VoiceChatTests()
    {
        XsollaBackend.Reset();
        // Clears the Unity Services state left by an earlier test, so the sign-in checks start
        // from nothing.
        UnityServices.Reset();
        _world = new SocialWorld(host: true);
        _client = new SocialClient();
        // A fresh VoiceChat for each test; it disposes itself on the Xsolla login.
        EngineHost.Build(() => _voiceChat = new GameObject("VoiceChat").AddComponent<VoiceChat>());
        EngineHost.Step();
    }

    // The local player's voice part as the player prefab holds it.
    private VoiceChatPlayer LocalVoice(out Player player)
    {
        var local = _world.Join(XsollaBackend.FindByUsername("bob"), clientId: 0);
        VoiceChatPlayer voice = null;
        EngineHost.Build(() => voice = new GameObject("Voice").AddComponent<VoiceChatPlayer>().Set("_player", local)
            .Set("_voiceAudioSourceTemplate", new GameObject("VoiceTemplate").AddComponent<AudioSource>()));
        EngineHost.Step();
        player = local;
        return voice;
    }

    [Fact]
    public void OnThisPlatformTheLoginSignsNothingInAndTheMatchJoinsNoChannel()
    {
        TMP_Dropdown dropdown = null;
        EngineHost.Build(() =>
        {
            var go = new GameObject("VoiceSettings");
            dropdown = go.AddComponent<TMP_Dropdown>();
            dropdown.AddOptions(new List<string> { "Default System Device", "No Device" });
            go.AddComponent<VoiceChatSettings>().Set("_inputDropdown", dropdown).Set("_refreshDelay", 1f);
        });
        _client.SignIn("bob");
        EngineHost.Run(1f);

        Assert.True(_voiceChat.Disposed);
        Assert.False(AuthenticationService.Instance.IsSignedIn);
        Assert.False(VivoxService.Instance.IsLoggedIn);
        Assert.False(VoiceChat.LoggedIn);

        var voice = LocalVoice(out _);
        // Four seconds leaves time for any channel request and join before the asserts.
        voice.Init(); // when the match's interactor is ready
        EngineHost.Run(4f);
        Assert.False(voice.enabled);
        Assert.Empty(VivoxService.Instance.ActiveChannels);

        dropdown.value = 1; // the player picks another microphone
        // Nothing is saved, and the effective device stays the default.
        Assert.False(DataSerializer.TryLoadValue(GeneralSettings.VCInputDevice, out string _));
        Assert.Equal("Default System Device", VivoxService.Instance.EffectiveInputDevice.DeviceName);
    }

    [Fact]
    public void TheServerAnswersAChannelRequestWithItsRoomChannel()
    {
        var room = new GameObject("Interactor");
        room.AddComponent<NetworkObject>();
        var network = room.AddComponent<VoiceChatNetwork>();
        room.GetComponent<NetworkObject>().Spawn();
        var answers = new List<string>();
        network.ChannelNameInitialized += answers.Add;

        network.RequestChannelNameServerRpc(0);
        // Repeated requests from one room get the same 29-character name; another room gets a
        // different one.
        network.RequestChannelNameServerRpc(0);

        Assert.Equal(2, answers.Count);
        Assert.Equal(29, answers[0].Length);
        Assert.Equal(answers[0], answers[1]);

        var other = new GameObject("OtherRoom");
        other.AddComponent<NetworkObject>();
        var otherNetwork = other.AddComponent<VoiceChatNetwork>();
        other.GetComponent<NetworkObject>().Spawn();
        otherNetwork.ChannelNameInitialized += answers.Add;
        otherNetwork.RequestChannelNameServerRpc(0);
        Assert.NotEqual(answers[0], answers[2]);

        NetworkManager.Singleton.Shutdown();
        // After shutdown the request goes unanswered, so the count stays at 3.
        network.RequestChannelNameServerRpc(0);
        Assert.Equal(3, answers.Count); // no answer once the session is over
    }

    [Fact]
    public void TheMicIsMutedWhileDeadUntilTheVoicePartDisposes()
    {
        _client.SignIn("bob");
        var voice = LocalVoice(out var player);

        // Before Init the mute follows NetworkHit; once Init disposes the voice part, it no longer
        // does.
        player.Network.NetworkHit.Value = true;
        Assert.True(VivoxService.Instance.IsInputDeviceMuted);
        player.Network.NetworkHit.Value = false;
        Assert.False(VivoxService.Instance.IsInputDeviceMuted);

        voice.Init(); // disposes on this platform
        player.Network.NetworkHit.Value = true;
        Assert.False(VivoxService.Instance.IsInputDeviceMuted);
    }
}
