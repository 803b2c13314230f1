/*
 * Trigger volume that hides pods passing through it. A Paintball_Pod on the "Pod" layer has its
 * colliders and visuals switched off on entry and back on at exit. Objects on other layers, or
 * without that component, are ignored.
 */
using UnityEngine;

public class PodBeltTrigger : MonoBehaviour
{
    private int _podLayer;

    private void Start()
    {
        // The layer index is resolved once in Start and reused by both trigger callbacks.
        _podLayer = LayerMask.NameToLayer("Pod");
    }

    private void OnTriggerEnter(Collider other)
    {
        if (other.gameObject.layer != _podLayer)
        {
            return;
        }

        if (other.TryGetComponent(out Paintball_Pod paintball_Pod))
        {
            paintball_Pod.ChangeCollidersActiveState(false);
            paintball_Pod.UpdateVisualsState(false);
        }
    }

    private void OnTriggerExit(Collider other)
    {
        if (other.gameObject.layer != _podLayer)
        {
            return;
        }

        if (other.TryGetComponent(out Paintball_Pod paintball_Pod))
        {
            paintball_Pod.ChangeCollidersActiveState(true);
            paintball_Pod.UpdateVisualsState(true);
        }
    }


}
