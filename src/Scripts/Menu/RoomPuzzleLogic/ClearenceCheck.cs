using UnityEngine;

/// <summary>
///  Checks for the player staying in correct room or not. Can be expanded into enemies or boxes checking!
/// </summary>

public class ClearenceCheck : MonoBehaviour
{
    public LayerMask layerMask;
    bool TriggerActive;

   private void OnTriggerStay(Collider other)
   {
        // Turns the layer index into a bit and tests it against the mask.
        if (((1 << other.gameObject.layer) & layerMask) != 0)
        {
            // Checking if we are on the corresponding layer
            TriggerActive = true;
        }
   }

    private void OnTriggerExit(Collider other)
    {
        // Any matching collider leaving clears the flag, even if another remains. The next
        // OnTriggerStay sets it again.
        if (((1 << other.gameObject.layer) & layerMask) != 0)
        {
            // Exit trigger colldier in certain room
            TriggerActive = false;
        }
    }
    /// <summary>
    /// True while a matching collider stays inside the trigger.
    /// </summary>
    public bool ReturnState()
    {
        return TriggerActive;
    }
}
