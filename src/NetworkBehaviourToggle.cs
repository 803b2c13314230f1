/*
 * Turns the listed Netcode transform and rigidbody sync components on or off to match
 * Utils.IsOnline, skipping empty array slots.
 */
using Unity.Netcode.Components;
using UnityEngine;

public class NetworkBehaviourToggle : MonoBehaviour
{
    public NetworkTransform[] transforms;
    public NetworkRigidbody[] rbs;

    private void Start()
    {
        // Runs only once at Start, so a later change to Utils.IsOnline does not re-toggle these
        // components.
        ToggleNetworkBehaviour();
    }

    private void ToggleNetworkBehaviour()
    {
        foreach (var transform in transforms)
        {
            if (transform != null)
            {
                transform.enabled = Utils.IsOnline;
            }
        }

        foreach (var rb in rbs)
        {
            if (rb != null)
            {
                rb.enabled = Utils.IsOnline;
            }
        }
    }
}
