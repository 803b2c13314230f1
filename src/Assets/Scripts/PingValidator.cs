/*
 * Measures a client's latency to the server on fixed-update ticks and forces the player out of the
 * mode when it stays too high. Each tick sends a ping whose callback adds to two running sums. The
 * short window feeds HitPing and HitPingChanged, and the longer window is compared with
 * _kickThresholdMS. Transport RTT is summed alongside, but only for logging. Once a kick fires,
 * _active stops all further sampling.
 */
using System;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;

public class PingValidator : MonoBehaviour
{
	[SerializeField] private PlayerData _data;
	[SerializeField] private float _sampleDurationS;
	[SerializeField] private float _hitSampleDurationS;
	[SerializeField] private int _kickThresholdMS;
	
	private const string _logStart = "[PingValidator]";
	
	private int _pingSample;
	private int _pingChecksCount;
	private int _pingHitSample;
	private int _pingHitChecksCount;
	private int _rttSample;
	private int _rttChecksCount;
	private float _passedTime;
	private float _hitPassedTime;
	private string _kickNotification;
	private bool _active = true;
	private Unity.Netcode.Transports.UTP.UnityTransport _transport;

	private float _ping;
	private float _hitPing;

	private string _address;
	
	public float Ping => _ping;

	public float HitPing => _hitPing;
	
	public event UnityAction<float> HitPingChanged;

	/// <summary>
	/// Offline, none of the setup runs. In the kick message, each underscore is replaced with the
	/// threshold in milliseconds.
	/// </summary>
	private void Start()
	{
		if (Utils.IsOnline == false)
			return;
		
		_transport = NetworkManager.Singleton.GetComponent<Unity.Netcode.Transports.UTP.UnityTransport>();
		_address = _transport.ConnectionData.Address;
		if (String.IsNullOrEmpty(_address))
			_address = ClientMasterInteractor.Instance.Address;
		
		_kickNotification = _data.GetMsgForKick(KickSource.Ping);
		if (_kickNotification.Contains("_"))
			_kickNotification = _kickNotification.Replace("_", _kickThresholdMS.ToString());
	}

	private void FixedUpdate()
	{
		if (!_active)
			return;
		
		if (Utils.IsClient == false)
			return;
		
		HandlePingUpdate();
	}

	private void HandlePingUpdate()
	{
		// With no samples in the window, the hit ping falls back to 125 ms rather than 0. Example:
		// replies of 100, 150 and 200 ms average to 150.
		if (_hitPassedTime >= _hitSampleDurationS)
		{
			float p = 125f;
			if (_pingHitSample > 0 && _pingHitChecksCount > 0)
				p = (float)_pingHitSample / _pingHitChecksCount;
			
			_hitPing = p;
			HitPingChanged?.Invoke(HitPing);
			
			Logger.Log($"{_logStart} Hit ping: {_hitPing} ms.");
			
			_hitPassedTime = 0;
			_pingHitSample = 0;
			_pingHitChecksCount = 0;
		}

		if (_passedTime >= _sampleDurationS)
		{
			// An empty window reports one below the threshold, so it can never trigger a kick on
			// its own.
			float p = _kickThresholdMS - 1;
			if (_pingSample > 0 && _pingChecksCount > 0)
				p = (float)_pingSample / _pingChecksCount;
			
			_ping = p;
			
			float rtt = _rttSample / (float)_rttChecksCount;
			Logger.Log($"{_logStart} Sample time passed; Ping: {p} ms. | RTT: {rtt} ms.");

			if (p >= _kickThresholdMS)
			{
				ModeExit.ForceExit();
				_active = false;
				PlayerNotifier.Instance.AddMessageNotification(_kickNotification);
			}
			
			_pingSample = 0;
			_pingChecksCount = 0;
			_rttSample = 0;
			_rttChecksCount = 0;
			_passedTime = 0;
			
			// The tick that closes a window returns without sending a ping, so the next window
			// starts from zeroed sums.
			return;
		}
		
		Utils.Ping(_address, (int time) =>
		{
			if (!_active)
				return;
			
			_pingSample += time;
			_pingChecksCount++;
			_pingHitSample += time;
			_pingHitChecksCount++;
		});
		
		_rttSample += (int)NetworkManager.Singleton.NetworkConfig.NetworkTransport.GetCurrentRtt(NetworkManager.Singleton.ServerClientId);
		_rttChecksCount++;
		
		_passedTime += Time.deltaTime;
		_hitPassedTime += Time.deltaTime;
	}
}
