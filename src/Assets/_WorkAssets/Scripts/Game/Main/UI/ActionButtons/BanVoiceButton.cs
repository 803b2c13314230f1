/*
 * Lets a moderator voice-ban another player. It is shown only to moderators for targets that
 * aren't local or offline, is disabled once the target has a voice ban, and sends BanServerRpc
 * with the target's owner client id.
 */
using UnityEngine;

public class BanVoiceButton : PlayerInteractionButton
{
	private const string _logStart = "[BanVoiceButton]";

	public override void UpdateActiveState()
	{
		if (Target.IsLocalOrOffline || !Local.Network.Moderator)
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
		if (Target.Network.HasVoiceBan)
		{
			Interactable = false;
		}
		else
		{
			Interactable = true;
		}
	}

	protected override void OnInteractionHappened()
	{
		OnPressed();
		base.OnInteractionHappened();
	}

	private void OnPressed()
	{
		Logger.Log("[BanVoiceButton] Pressed!");
		if (Target != null)
		{
			Local.Network.BanServerRpc(Target.Network.OwnerClientId);
		}
	}
}
