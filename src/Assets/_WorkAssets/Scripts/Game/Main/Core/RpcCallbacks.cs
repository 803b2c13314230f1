/*
 * Tracks confirmations that are expected from clients and times them out. WaitForCallback
 * registers a CallbackInfo. FixedUpdate counts each entry's Time down and fires OnError when it
 * reaches zero. CallbackServerRpc removes the matching entry and fires OnSuccess. Entries are
 * keyed by ClientId and Type, so at most one entry per pair is held, and a confirmation that
 * arrives after its timeout finds no entry and is only logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MasterServerToolkit.MasterServer;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Serialization;

public class RpcCallbacks : NetworkBehaviour
{
	private readonly List<CallbackInfo> _waiting = new List<CallbackInfo>();

	private const string _logStart = "[RpcCallbacks]";

	private void FixedUpdate()
	{
		if (_waiting.Count == 0)
		{
			return;
		}
		for (int num = 0; num < _waiting.Count; num++)
		{
			_waiting[num].Time -= Time.deltaTime;
			if (_waiting[num].Time <= 0f)
			{
				_waiting[num].OnError?.Invoke();
				_waiting.Remove(_waiting[num]);
				// Removing shifts the later entries down one slot, so stepping back revisits this
				// index. For example, after index 1 of three entries is removed, the old index 2
				// sits at 1 and is not skipped.
				num--;
			}
		}
	}

	public void WaitForCallback(CallbackInfo callbackInfo)
	{
		if (_waiting.Contains(callbackInfo))
		{
			Logger.LogError($"{_logStart} Waiting list already contains {callbackInfo.ClientId}:{callbackInfo.Type} entry!");
		}
		else if (_waiting.Where((CallbackInfo info) => info.Type == callbackInfo.Type && info.ClientId == callbackInfo.ClientId).Count() > 0)
		{
			Logger.LogError($"{_logStart} Waiting list already contains {callbackInfo.ClientId}:{callbackInfo.Type} entry!");
		}
		else
		{
			_waiting.Add(callbackInfo);
			Logger.Log($"{_logStart} Callback Player {callbackInfo.ClientId}:{callbackInfo.Type} added! WaitTime: {callbackInfo.Time}");
		}
	}

	[ServerRpc(RequireOwnership = false)]
	public void CallbackServerRpc(ulong clientId, RpcCallbackType type, ServerRpcParams serverRpcParams = default)
	{
		ulong senderId = serverRpcParams.Receive.SenderClientId;
		// Only the client the callback is for, or the server itself, may confirm it.
		if (senderId != clientId && senderId != NetworkManager.ServerClientId)
		{
			Logger.LogError($"{_logStart} Player {senderId} sent callback for Player {clientId}:{type}!");
			return;
		}
		CallbackInfo callbackInfo = _waiting.FirstOrDefault((CallbackInfo info) => info.Type == type && info.ClientId == clientId);
		if (callbackInfo == null)
		{
			Logger.LogError($"{_logStart} No callback Player {clientId}:{type} is waited for!");
			return;
		}
		// The entry is removed before OnSuccess runs, so a repeated confirmation for the same pair
		// is rejected as not waited for.
		_waiting.Remove(callbackInfo);
		callbackInfo.OnSuccess?.Invoke();
	}
}
