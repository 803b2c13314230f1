/*
 * Wraps a UnityEvent so that other code can fire it through Invoke.
 */
using UnityEngine;
using UnityEngine.Events;

public class MenuAction : MonoBehaviour
{
    public UnityEvent OnInteractionHappened;

    public void Invoke()
    {
        OnInteractionHappened.Invoke();
    }
}
