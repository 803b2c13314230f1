/*
 * Turns every listed Shushera on when a collider on a masked layer enters this trigger, and off
 * when one exits.
 */
using System.Collections.Generic;
using UnityEngine;

public class ShusheraTrigger : MonoBehaviour
{
	private bool inTrigger;
	[SerializeField] public LayerMask layerMask;
	[SerializeField] public List<Shushera> Shusheras;

	private void OnTriggerEnter(Collider other)
	{
		// Layer 8 becomes bit 256, which is tested against layerMask; inTrigger stops repeat calls
		// while the list is already on.
		if ((1 << other.gameObject.layer & layerMask) != 0 && inTrigger == false)
		{
			inTrigger = true;
			foreach (Shushera shushera in Shusheras)
			{
				shushera.ShusheraState(true);
			}
		}
	}

	private void OnTriggerExit(Collider other)
	{
		if ((1 << other.gameObject.layer & layerMask) != 0 && inTrigger == true)
		{
			inTrigger = false;
			foreach (Shushera shushera in Shusheras)
			{
				shushera.ShusheraState(false);
			}
		}
	}
}
