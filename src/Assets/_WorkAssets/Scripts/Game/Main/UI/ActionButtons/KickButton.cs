/*
 * Lets a moderator kick another player. It is shown only to moderators for targets that aren't
 * local or offline, is made interactable on every refresh, and sends KickServerRpc for the
 * target's owner client id with KickSource.Moderator.
 */
using UnityEngine;

public class KickButton : PlayerInteractionButton
{
	private const string _logStart = "[KickButton]";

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
		Interactable = true;
	}

	protected override void OnInteractionHappened()
	{
		OnPressed();
		base.OnInteractionHappened();
	}

	private void OnPressed()
	{
		Logger.Log("[KickButton] Pressed!");
		if (Target != null)
		{
			Local.Network.KickServerRpc(Target.Network.OwnerClientId, KickSource.Moderator);
		}
	}
}
