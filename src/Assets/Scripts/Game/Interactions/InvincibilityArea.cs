/*
 * Trigger zone tied to a StartArea. A collider on _layerMask whose root has a Player of the area's
 * team makes that player immortal on entering and mortal on leaving. Players of other teams are
 * unaffected.
 */
using UnityEngine;

public class InvincibilityArea : MonoBehaviour
{
    [SerializeField]
    private StartArea _area;
    [SerializeField]
    private LayerMask _layerMask;

    private void OnTriggerEnter(Collider other)
    {
        // The root is checked, so child colliders count. Each qualifying collider makes its own
        // call.
        if (Utils.HasLayer(_layerMask, other.gameObject.layer)
            && other.transform.root.TryGetComponent<Player>(out Player player))
        {
            if (_area.Team != player.TeamName)
                return;

            player.Network.BecomeImmortal();
        }
    }

    private void OnTriggerExit(Collider other)
    {
        if (Utils.HasLayer(_layerMask, other.gameObject.layer)
            && other.transform.root.TryGetComponent<Player>(out Player player))
        {
            if (_area.Team != player.TeamName)
                return;

            player.Network.BecomeMortal();
        }
    }
}
