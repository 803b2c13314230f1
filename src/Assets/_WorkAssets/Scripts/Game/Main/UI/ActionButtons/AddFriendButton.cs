/*
 * Sends a friend request to another logged-in player. A press asks Friends whether the target is
 * already a friend; if not, it adds them and sends an AddFriendAsk message over the master-server
 * connection. The button is shown only when both users are logged in and the target isn't local or
 * offline. Each press also starts a cooldown that shows the remaining whole seconds and then sets
 * Interactable back to true.
 */
using System.Collections;
using System.Collections.Generic;
using MasterServerToolkit.Networking;
using TMPro;
using UnityEngine;

public class AddFriendButton : PlayerInteractionButton
{
	[SnapRange(0.5f, 10f, 0.1f)]
	[SerializeField]
	private float _timer;

	[SerializeField]
	private TMP_Text _timerView;

	private bool _timerActive;

	private const string _logStart = "[AddFriendButton]";

	public override void UpdateActiveState()
	{
		if (Target.IsLocalOrOffline || !Auth.Instance.LoggedIn || !Target.Network.LoggedIn)
		{
			Hide();
		}
		else
		{
			Show();
		}
	}

	public override void UpdateInteractableState()
	{
		Interactable = !_timerActive;
	}

	protected override void OnInteractionHappened()
	{
		OnPressed();
		base.OnInteractionHappened();
		// The cooldown starts after the base call, which may disable the button as single-use; the
		// coroutine re-enables it when the timer ends.
		Utils.StartRoutine(TimerRoutine());
	}

	private IEnumerator TimerRoutine()
	{
		_timerActive = true;

		var passedTime = 0f;
		_timerView.gameObject.SetActive(true);
		_timerView.text = _timer.ToString();

		while (passedTime < _timer)
		{
			// The remaining time is truncated to whole seconds: with _timer 3 and 0.4 s passed, it
			// shows "2s".
			_timerView.text = ((int)(_timer - passedTime)) + "s";
			passedTime += Time.deltaTime;
			yield return null;
		}

		_timerView.gameObject.SetActive(false);
		_timerActive = false;
		Interactable = true;
	}

	private void OnPressed()
	{
		Logger.Log("[AddFriendButton] Pressed! Target userId: " + Target.Network.XsollaID);
		Friends.Instance.IsUserFriend(Target.Network.XsollaID, HandlePress);
	}

	private void HandlePress(bool isFriend)
	{
		Logger.Log($"{_logStart} IsFriend: {isFriend}");

		if (isFriend)
		{
			return;
		}

		Friends.Instance.AddFriend(Target.Network.XsollaID);

		var playerId = Target.Network.NetworkMstUserID.Value;
		// The payload has the form "<auth user id>;<local nickname>:<target master-server user
		// id>".
		var callbackString = $"{Auth.Instance.UserInfo.id};{Local.Nickname}:{playerId}";

		MasterServerToolkit.MasterServer.Mst.Connection.SendMessage((ushort)PlayerMessageOpCodes.AddFriendAsk, callbackString);
	}
}
