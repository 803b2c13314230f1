/*
 * Re-exposes the six Unity collision and trigger callbacks of this GameObject as C# events. Other
 * components holding a reference can then react to contacts on a separate collider object, as
 * ConcedeButton does. Each callback forwards its Collision or Collider only while the GameObject
 * is active in the hierarchy; with no subscribers nothing happens.
 */
using UnityEngine;
using UnityEngine.Events;

public class CollisionDetector : MonoBehaviour
{
	public event UnityAction<Collision> CollisionEnter;
    public event UnityAction<Collision> CollisionStay;
    public event UnityAction<Collision> CollisionExit;
    public event UnityAction<Collider> TriggerEnter;
    public event UnityAction<Collider> TriggerStay;
    public event UnityAction<Collider> TriggerExit;

    private void OnCollisionEnter(Collision other)
    {
        if (!gameObject.activeInHierarchy) return;
        CollisionEnter?.Invoke(other);
    }
    private void OnCollisionStay(Collision other)
    {
        if (!gameObject.activeInHierarchy) return;
        CollisionStay?.Invoke(other);
    }
    private void OnCollisionExit(Collision other)
    {
        if (!gameObject.activeInHierarchy) return;
        CollisionExit?.Invoke(other);
    }
    private void OnTriggerEnter(Collider other)
    {
        if (!gameObject.activeInHierarchy) return;
        TriggerEnter?.Invoke(other);
    }
    private void OnTriggerStay(Collider other)
    {
        if (!gameObject.activeInHierarchy) return;
        TriggerStay?.Invoke(other);
    }
    private void OnTriggerExit(Collider other)
    {
        if (!gameObject.activeInHierarchy) return;
        TriggerExit?.Invoke(other);
    }

}
