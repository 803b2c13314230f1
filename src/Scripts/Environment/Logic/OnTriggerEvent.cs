using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// This component triggers events when the game object it is attached to enters a certain trigger. 
/// The component uses the OnTriggerEnter method to detect collisions and filter out collisions that are not relevant 
/// by checking the layers of the game objects. 
/// If a collision is detected, the corresponding event is triggered using the Invoke method.
/// </summary>
public class OnTriggerEvent : MonoBehaviour
{
    public LayerMask Mask;

    public UnityEvent _onTriggerEnter;

    /// <summary>
    /// Unity calls this only when one collider is a trigger and one side has a Rigidbody. Colliders
    /// whose layer fails the Mask check are ignored.
    /// </summary>
    private void OnTriggerEnter(Collider other)
    {
        // Check if the collider is on the correct layer
        if (!Utils.HasLayer(Mask, other.gameObject.layer))
            return;

        // Invoke the OnTriggerEnter event
        _onTriggerEnter.Invoke();
    }
}
