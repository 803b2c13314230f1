/*
 * Runs Vivox voice chat for the local or offline player; other Player instances return at once.
 * Init checks the ban, platform and login, then asks the server for the shared channel name. The
 * reply joins a group channel, and leaving that channel later triggers a rejoin. Remote
 * participants are collected, and every few seconds each is matched to a Player so an audio tap
 * can be placed on that player. Dispose runs on destroy, on a voice ban or on a failed Init guard;
 * it unhooks every handler, leaves the channel and disables the component.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using Unity.Services.Vivox;
using Unity.Services.Vivox.AudioTaps;
using UnityEngine.Events;

public class VoiceChatPlayer : MonoBehaviour
{
    /// <summary>
    /// Seconds between passes over the participant list; participants that already have a tap are
    /// skipped on each pass.
    /// </summary>
    [SerializeField] private float _tapsCheckRateSec = 3.0f;
    [SerializeField] private Player _player;
	[SerializeField] private AudioSource _voiceAudioSourceTemplate;
	
    private const string _logStart = "[VoiceChatPlayer]";

    private bool _initialized = false;
    /// <summary>
    /// Holds remote participants only, since self is filtered out when a participant is added.
    /// </summary>
    private readonly List<PlayerParticipant> _participants = new();
    private ClientServerInteractor _interactor;
    /// <summary>
    /// Channel name received from the server; OnChannelLeft rejoins only this channel and Dispose
    /// leaves it.
    /// </summary>
    private string _aliveChannel;
    private float _passedTime = 0.0f;
    private bool _disposed = false;

    private void Start()
    {
        if (!_player.IsLocalOrOffline)
            return;
        
        Violations.Instance.VoiceBanApplied += OnVoiceBanApplied;
        _player.Network.NetworkHit.OnValueChanged += OnNetworkHitChanged;
    }

    private void FixedUpdate()
    {
        if (_participants.Count == 0)
            return;

        // Time.deltaTime inside FixedUpdate is the fixed step. With a 0.02 s step and a 3 s rate,
        // the sum reaches 3 after about 150 steps and the check runs on the next one, so passes
        // are roughly one step longer than the rate.
        if (_passedTime >= _tapsCheckRateSec)
        {
            _passedTime = 0;
            for(int i = 0; i < _participants.Count; i++)
                CheckParticipantState(_participants[i]);
        }
        else
        {
            _passedTime += Time.deltaTime;
        }
    }

    /// <summary>
    /// A ban, an unsupported platform or a missing login disposes for good. If no
    /// ClientServerInteractor is registered, _initialized stays false and a later Init call can try
    /// again.
    /// </summary>
    public void Init()
    {
        if (!_player.IsLocalOrOffline)
            return;

        if (_initialized || _disposed)
            return;

        if (Violations.Instance.HasVoiceBan)
        {
            Dispose();
            return;
        }

        if (VoiceChat.PlatformNotSupported)
        {
            Logger.LogError($"{_logStart} Current platform is not supported!", this);
	        Dispose();
            return;
        }
	        
        if (!VoiceChat.LoggedIn)
        {
            Logger.LogError($"{_logStart} Not logged in!", this);
            Dispose();
            return;
        }

        if (ObjectsRegistry.TryGetObjectOfType(typeof(ClientServerInteractor), out MonoBehaviour result))
        {
            _interactor = (ClientServerInteractor)result;
            // The handler is attached before the request goes out, so it is in place when the
            // targeted reply arrives.
            _interactor.VoiceChatNetwork.ChannelNameInitialized += OnChannelNameInitialized;
            _interactor.VoiceChatNetwork.RequestChannelNameServerRpc(_player.OwnerClientId);
            BindChannelHandlers(true);
            _initialized = true;
        }
    }

    private void OnChannelNameInitialized(string channel)
    {
        _aliveChannel = channel;
        // Any failure while joining is caught and logged inside JoinChannel.
        JoinChannel(_aliveChannel, VoiceChannelType.Group);
    }

    /// <summary>
    /// Any channel type other than Echo or Group, including Positional, takes the positional join
    /// with the given 3D properties. Each join makes the channel active on joining.
    /// </summary>
    private async Task JoinChannel(string channelName, VoiceChannelType channelType, Channel3DProperties channel3DProperties = default)
    {
	    if (!VoiceChat.LoggedIn)
	    {
		    Logger.LogError($"{_logStart} Can't join a channel when not logged in.", this);
		    return;
	    }
	    
	    try
        {
            var channelOptions = new ChannelOptions { MakeActiveChannelUponJoining = true };
            switch (channelType)
            {
                case VoiceChannelType.Echo:
                    await VivoxService.Instance.JoinEchoChannelAsync(channelName, ChatCapability.AudioOnly, channelOptions);
                    break;
                case VoiceChannelType.Group:
                    await VivoxService.Instance.JoinGroupChannelAsync(channelName, ChatCapability.AudioOnly, channelOptions);
                    break;
                case VoiceChannelType.Positional:
                default:
                    await VivoxService.Instance.JoinPositionalChannelAsync(channelName, ChatCapability.AudioOnly, channel3DProperties, channelOptions);
                    break;
            }
        }
        catch (Exception e)
        {
            Logger.LogException(e, "JoinChannel");
        }
    }

    private void OnChannelLeft(string channel)
    {
        Logger.Log($"{_logStart} [OnChannelLeft] {channel}");
        Logger.Log($"{_logStart} [OnChannelLeft] disposed: {_disposed}; aliveChannel: {_aliveChannel}");

        // The _disposed check stops a rejoin once Dispose has run.
        if(_disposed) 
	        return;
        
        // Leave events for any other channel are ignored, so only a drop from the server-given
        // channel triggers a rejoin.
        if (channel != _aliveChannel)
            return;

        JoinChannel(_aliveChannel, VoiceChannelType.Group);
    }

    private void OnChannelJoined(string channel)
    {
	    Logger.Log($"{_logStart} [OnChannelJoined] {channel}");
        // The mute state is applied again on each join, because the player may already be dead
        // when the channel comes up.
        UpdateMuteState();
        VivoxService.Instance.SetChannelTransmissionModeAsync(TransmissionMode.All);
    }
    
    private void OnNetworkHitChanged(bool prevValue, bool curValue)
    {
        UpdateMuteState();
    }

    /// <summary>
    /// Mute follows the Dead flag rather than the NetworkHit value that triggers one of its calls.
    /// Both a hit change and a channel join refresh it.
    /// </summary>
    private void UpdateMuteState()
    {
        if(_player.Network.Dead)
            VivoxService.Instance.MuteInputDevice();
        else 
            VivoxService.Instance.UnmuteInputDevice();
        
        Logger.Log($"{_logStart} [{nameof(UpdateMuteState)}] Mute: {_player.Network.Dead}");
    }

    private void BindChannelHandlers(bool doBind)
    {
        if (doBind)
        {
            VivoxService.Instance.ChannelLeft += OnChannelLeft;
            VivoxService.Instance.ChannelJoined += OnChannelJoined;
            VivoxService.Instance.ParticipantAddedToChannel += OnParticipantAdded;
            VivoxService.Instance.ParticipantRemovedFromChannel += OnParticipantRemoved;
        }
        else
        {
            VivoxService.Instance.ChannelLeft -= OnChannelLeft;
            VivoxService.Instance.ChannelJoined -= OnChannelJoined;
            VivoxService.Instance.ParticipantAddedToChannel -= OnParticipantAdded;
            VivoxService.Instance.ParticipantRemovedFromChannel -= OnParticipantRemoved;
        }
    }

    private void OnParticipantAdded(VivoxParticipant participant)
    {
        Logger.Log($"{_logStart} Participant {participant.PlayerId} joined {participant.ChannelName} channel");
        if (!participant.IsSelf)
        {
            var pp = new PlayerParticipant(participant);
            _participants.Add(pp);
            Logger.Log($"{_logStart} Participant added to check list");
        }
    }

    private void OnParticipantRemoved(VivoxParticipant participant)
    {
        Logger.Log($"{_logStart} Participant {participant.PlayerId} left {participant.ChannelName} channel");
        if (!participant.IsSelf)
        {
            for (int i = 0; i < _participants.Count; i++) 
            {
                // Matching is by reference to the Vivox participant object, and only the first
                // match is removed.
                if (_participants[i].Participant == participant)
                {
                    _participants.RemoveUnorderedAt(i);
                    Logger.Log($"{_logStart} Participant removed from check list");
                    break;
                }
            }
        }
    }

    /// <summary>
    /// A participant whose Player is still unknown is matched by comparing each registered player's
    /// NetworkUGSID string with the Vivox PlayerId. If nothing matches, the participant stays in
    /// the list and is retried on the next pass.
    /// </summary>
    private void CheckParticipantState(PlayerParticipant pp)
    {
        if (pp.TapGO != null)
            return;
        
        bool noPlayer = pp.Player == null;
        if (noPlayer)
        {
            for (int i = 0; i < PlayersRegistry.Count; i++)
            {
                var player = (Player)PlayersRegistry.GetPlayerAt(i);
                if (player.Network.NetworkUGSID.Value.ToString() == pp.Participant.PlayerId)
                {
                    pp.Player = player;
                    noPlayer = false;
                    Logger.Log($"{_logStart} Player {player.OwnerClientId} connected with participant {pp.Participant.PlayerId}");
                    break;
                }
            }
        }

        if (noPlayer) 
            return;
        
        CreateTapFor(pp);
    }

    private void CreateTapFor(PlayerParticipant pp)
    {
        // Creation can return null, and then nothing is stored; because TapGO stays null, the
        // participant is tried again on the next pass.
        var tap = pp.Participant.CreateVivoxParticipantTap($"{pp.Participant.DisplayName} Tap");
        if (tap != null)
        {
			// Utils.Copy is given the tap's audio source and the inspector template, after which
			// pitch and dopplerLevel are set to 1 and 0 on that source.
			Utils.Copy(pp.Participant.ParticipantTapAudioSource, _voiceAudioSourceTemplate);
			pp.Participant.ParticipantTapAudioSource.pitch = 1;
			pp.Participant.ParticipantTapAudioSource.dopplerLevel = 0;

			var pTap = tap.GetComponent<VivoxParticipantTap>();
			// Parenting the tap to the matched player at local zero places that voice at the
			// player's position.
			tap.transform.SetParent(pp.Player.transform);
            tap.transform.localPosition = Vector3.zero;
                    
            pp.TapGO = tap;
            Logger.Log($"{_logStart} Tap {pTap.TapId} for Player {pp.Player.OwnerClientId} successfully created");
            
            Utils.WaitAndPerform(3.0f, () =>
            {
	            // Unity's overloaded null check catches objects destroyed during the 3 second
	            // wait.
	            if (tap != null && pTap != null)
		            pTap.SilenceInChannelAudioMix = false;
            });
        }
    }

	private void OnDestroy()
	{
		Dispose();
	}

	/// <summary>
	/// _disposed is set first, so any later Init or OnChannelLeft returns early. Each
	/// unsubscription is guarded by a null check on its singleton or interactor. The channel is
	/// left only while VoiceChat exists, is not disposed and has active channels. Disabling the
	/// component stops FixedUpdate.
	/// </summary>
	private void Dispose()
	{
		if (!_player.IsLocalOrOffline)
			return;

		_disposed = true;
		
		if (Violations.Instance != null)
		{
			Violations.Instance.VoiceBanApplied -= OnVoiceBanApplied;	
		}
		
		_player.Network.NetworkHit.OnValueChanged -= OnNetworkHitChanged;
		
		if (_interactor != null)
		{
			_interactor.VoiceChatNetwork.ChannelNameInitialized -= OnChannelNameInitialized;
		}
		
		if (VivoxService.Instance != null)
		{
			BindChannelHandlers(false);

			if (VoiceChat.Exists && !VoiceChat.Instance.Disposed && VoiceChat.Instance.HasActiveChannels)
			{
				VivoxService.Instance.LeaveChannelAsync(_aliveChannel);
			}
		}

		enabled = false;
		Logger.Log($"{_logStart} Disposed!");
	}

	private void OnVoiceBanApplied()
	{
		Logger.Log($"{_logStart} in {nameof(OnVoiceBanApplied)}; Disposing!");
		Dispose();
	}
	
	/// <summary>
	/// Player and TapGO start null. CheckParticipantState fills Player, and CreateTapFor fills
	/// TapGO.
	/// </summary>
	public class PlayerParticipant
    {
        public VivoxParticipant Participant;
        public Player Player;
        public GameObject TapGO;

        public PlayerParticipant(VivoxParticipant participant)
        {
            Participant = participant;
        }
    }
}
