/*
 * Forwards Unity's visibility callbacks, fired when this object's renderer enters or leaves any
 * camera's view, to UnityEvents set in the Inspector.
 */
using UnityEngine;
using UnityEngine.Events;

public class BunkerLod : MonoBehaviour
{
    public UnityEvent OnBecameInvisibleHappened;
    public UnityEvent OnBecameVisibleHappened;

    private void OnBecameInvisible()
    {
        OnBecameInvisibleHappened?.Invoke();
    }
    private void OnBecameVisible()
    {
        OnBecameVisibleHappened?.Invoke();
    }
}
