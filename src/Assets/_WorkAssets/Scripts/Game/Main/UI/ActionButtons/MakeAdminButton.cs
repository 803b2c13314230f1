/*
 * Lets the room admin hand admin rights to another player. It is shown only when the local player
 * is room admin and the target isn't local or offline, and it sends
 * RoomAdminChangeRequestServerRpc with both owner client ids.
 */
using UnityEngine;

public class MakeAdminButton : PlayerInteractionButton
{
	private const string _logStart = "[MakeAdminButton]";

	public override void UpdateActiveState()
	{
		if (Target.IsLocalOrOffline || !Local.Network.RoomAdmin)
		{
			Hide();
		}
		else
		{
			Show();
		}
	}

	protected override void OnInteractionHappened()
	{
		OnPressed();
		base.OnInteractionHappened();
	}

	private void OnPressed()
	{
		Logger.Log("[MakeAdminButton] Pressed!");
		Local.Network.CSI.RoomAdminChangeRequestServerRpc(Local.Network.OwnerClientId, Target.Network.OwnerClientId);
	}
}
