// Stand-in for Vivox voice chat (Unity.Services.Vivox, .AudioTaps): login, channels, participants and devices kept as state; no audio.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Unity.Services.Authentication;
using Unity.Services.Vivox.AudioTaps;
using UnityEngine;

namespace Unity.Services.Vivox.AudioTaps
{
    public class VivoxParticipantTap : MonoBehaviour
    {
        private static int _nextId;

        public int TapId { get; } = ++_nextId;
        public bool SilenceInChannelAudioMix { get; set; } = true;
    }
}

namespace Unity.Services.Vivox
{
    public enum ChatCapability
    {
        TextOnly,
        AudioOnly,
        TextAndAudio
    }

    public enum TransmissionMode
    {
        None,
        Single,
        All
    }

    public class ChannelOptions
    {
        public bool MakeActiveChannelUponJoining { get; set; }
    }

    public class Channel3DProperties
    {
    }

    public class VivoxInputDevice
    {
        public string DeviceName { get; internal set; }
    }

    public class VivoxOutputDevice
    {
        public string DeviceName { get; internal set; }
    }

    public class VivoxParticipant
    {
        public string ChannelName { get; internal set; }
        public string PlayerId { get; internal set; }
        public string DisplayName { get; internal set; }
        public bool IsSelf { get; internal set; }
        public AudioSource ParticipantTapAudioSource { get; private set; }

        public GameObject CreateVivoxParticipantTap(string gameObjectName)
        {
            var tap = new GameObject(gameObjectName);
            tap.AddComponent<VivoxParticipantTap>();
            ParticipantTapAudioSource = tap.AddComponent<AudioSource>();
            return tap;
        }
    }

    public class VivoxService
    {
        /// <summary>
        /// Two fixed device names stand in for the machine's audio devices, which the real service
        /// lists from the system.
        /// </summary>
        private static readonly string[] _deviceNames = { "Default System Device", "No Device" };

        public static VivoxService Instance { get; internal set; } = new VivoxService();

        public event Action LoggedIn;
        public event Action<string> ChannelJoined;
        public event Action<string> ChannelLeft;
        public event Action<VivoxParticipant> ParticipantAddedToChannel;
        public event Action<VivoxParticipant> ParticipantRemovedFromChannel;

        public bool IsInitialized { get; private set; }
        public bool IsLoggedIn { get; private set; }
        public bool IsInputDeviceMuted { get; private set; }
        public TransmissionMode TransmissionMode { get; private set; } = TransmissionMode.All;
        public Dictionary<string, List<VivoxParticipant>> ActiveChannels { get; } = new Dictionary<string, List<VivoxParticipant>>();
        public List<VivoxInputDevice> AvailableInputDevices { get; } = _deviceNames.Select(n => new VivoxInputDevice { DeviceName = n }).ToList();
        public List<VivoxOutputDevice> AvailableOutputDevices { get; } = _deviceNames.Select(n => new VivoxOutputDevice { DeviceName = n }).ToList();
        public VivoxInputDevice EffectiveInputDevice { get; private set; }
        public VivoxOutputDevice EffectiveOutputDevice { get; private set; }

        public VivoxService()
        {
            EffectiveInputDevice = AvailableInputDevices[0];
            EffectiveOutputDevice = AvailableOutputDevices[0];
        }

        public Task InitializeAsync()
        {
            IsInitialized = true;
            return Task.CompletedTask;
        }

        // Logs in the player signed in to Unity Authentication.
        public Task LoginAsync()
        {
            if (!IsInitialized || !AuthenticationService.Instance.IsSignedIn)
            {
                return Task.FromException(new InvalidOperationException("Vivox needs InitializeAsync and a signed-in player"));
            }

            IsLoggedIn = true;
            LoggedIn?.Invoke();
            return Task.CompletedTask;
        }

        public Task LogoutAsync()
        {
            IsLoggedIn = false;
            foreach (var channel in ActiveChannels.Keys.ToList())
            {
                Leave(channel);
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Capability, channel options and 3D properties are all ignored here, including
        /// MakeActiveChannelUponJoining, while the real service uses the capability to choose text,
        /// audio or both.
        /// </summary>
        public Task JoinEchoChannelAsync(string channelName, ChatCapability capability, ChannelOptions options = null) => Join(channelName);

        public Task JoinGroupChannelAsync(string channelName, ChatCapability capability, ChannelOptions options = null) => Join(channelName);

        public Task JoinPositionalChannelAsync(string channelName, ChatCapability capability, Channel3DProperties properties,
            ChannelOptions options = null) => Join(channelName);

        public Task LeaveChannelAsync(string channelName)
        {
            Leave(channelName);
            return Task.CompletedTask;
        }

        /// <summary>
        /// The channel name is ignored, so one transmission mode is kept for all channels.
        /// </summary>
        public Task SetChannelTransmissionModeAsync(TransmissionMode mode, string channelName = null)
        {
            TransmissionMode = mode;
            return Task.CompletedTask;
        }

        public void MuteInputDevice() => IsInputDeviceMuted = true;

        public void UnmuteInputDevice() => IsInputDeviceMuted = false;

        public Task SetActiveInputDeviceAsync(VivoxInputDevice device)
        {
            EffectiveInputDevice = device;
            return Task.CompletedTask;
        }

        public Task SetActiveOutputDeviceAsync(VivoxOutputDevice device)
        {
            EffectiveOutputDevice = device;
            return Task.CompletedTask;
        }

        // Host: another player joins a channel this client is in.
        public VivoxParticipant AddParticipant(string channelName, string playerId, string displayName)
        {
            var participant = new VivoxParticipant { ChannelName = channelName, PlayerId = playerId, DisplayName = displayName };
            ActiveChannels[channelName].Add(participant);
            ParticipantAddedToChannel?.Invoke(participant);
            return participant;
        }

        private Task Join(string channelName)
        {
            if (!IsLoggedIn || string.IsNullOrEmpty(channelName))
            {
                return Task.FromException(new InvalidOperationException("Vivox needs a login and a channel name"));
            }

            if (!ActiveChannels.ContainsKey(channelName))
            {
                string playerId = AuthenticationService.Instance.PlayerId;
                ActiveChannels[channelName] = new List<VivoxParticipant>();
                ChannelJoined?.Invoke(channelName);
                var self = new VivoxParticipant { ChannelName = channelName, PlayerId = playerId, DisplayName = playerId, IsSelf = true };
                ActiveChannels[channelName].Add(self);
                ParticipantAddedToChannel?.Invoke(self);
            }

            return Task.CompletedTask;
        }

        private void Leave(string channelName)
        {
            if (channelName == null || !ActiveChannels.TryGetValue(channelName, out var participants))
            {
                return;
            }

            ActiveChannels.Remove(channelName);
            foreach (var participant in participants)
            {
                ParticipantRemovedFromChannel?.Invoke(participant);
            }

            ChannelLeft?.Invoke(channelName);
        }
    }
}
