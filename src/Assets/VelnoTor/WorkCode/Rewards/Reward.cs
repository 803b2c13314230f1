/*
 * Abstract base for pickups, exposing an OnPickUp event for listeners.
 */
using UnityEngine;
using UnityEngine.Events;
public abstract class Reward : MonoBehaviour
{
    public UnityEvent OnPickUp;
}
