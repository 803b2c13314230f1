/*
 * Republishes trigger-stay and collision-stay callbacks as inspector UnityEvents. Each is wrapped
 * in CollisionEventArgs, where only the field that matches the callback is set.
 */
using System;
using UnityEngine;
using UnityEngine.Events;

public class PhysicsEventsProvider : MonoBehaviour
{
    public CollisionEvent CollisionStay;
    public CollisionEvent TriggerStay;

    /// <summary>
    /// Pins the object to its parent's origin every frame, keeping its collider centred on the
    /// parent.
    /// </summary>
    void Update()
    {
        transform.localPosition = Vector3.zero;
    }

    private void OnTriggerStay(Collider other)
    {
        TriggerStay.Invoke(new CollisionEventArgs(other));
    }

    private void OnCollisionStay(Collision other)
    {
        CollisionStay.Invoke(new CollisionEventArgs(other));
    }
}

[System.Serializable]
public class CollisionEventArgs
{
    public Collider Collider;
    public Collision Collision;

    public CollisionEventArgs(Collider collider)
    {
        Collider = collider;
    }

    public CollisionEventArgs(Collision collision)
    {
        Collision = collision;
    }
}

[System.Serializable]
public class CollisionEvent : UnityEvent<CollisionEventArgs>
{
}
