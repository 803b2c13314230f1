/*
 * Base class for buttons that act on one target player. Init stores the local and target Player
 * and, by default, refreshes visibility through the overridable UpdateActiveState. When _singleUse
 * is set, each interaction records the target's OwnerClientId in ActionsHistory and disables the
 * button before the base interaction runs.
 */
using System.Collections.Generic;
using UnityEngine;

public class PlayerInteractionButton : InteractionButton
{
	[SerializeField]
	private bool _singleUse = true;

	protected Player Local;

	protected Player Target;

	protected readonly Dictionary<ulong, bool> ActionsHistory = new Dictionary<ulong, bool>();

	public void Init(Player local, Player target, bool updateActiveState = true)
	{
		Local = local;
		Target = target;
		if (updateActiveState)
		{
			UpdateActiveState();
		}
	}

	public virtual void UpdateActiveState()
	{
	}

	public virtual void UpdateInteractableState()
	{
	}

	public void HandleSingleUse()
	{
		// The ContainsKey guard stops a repeat press on the same target from adding a duplicate
		// key, which Dictionary.Add would reject by throwing.
		if (!ActionsHistory.ContainsKey(Target.OwnerClientId))
		{
			ActionsHistory.Add(Target.OwnerClientId, value: true);
		}
		Interactable = false;
	}

	protected override void OnInteractionHappened()
	{
		if (_singleUse)
		{
			HandleSingleUse();
		}
		base.OnInteractionHappened();
	}
}
