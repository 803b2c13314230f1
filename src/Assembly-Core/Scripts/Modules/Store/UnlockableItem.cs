/*
 * Base asset with a non-serialized Unlocked flag. Unlock sets it and raises UnlockHappened. Lock
 * clears it silently. Both can be overridden.
 */
using UnityEngine;

public abstract class UnlockableItem : ScriptableObject
{
    public event UnityEngine.Events.UnityAction UnlockHappened;

    [System.NonSerialized] public bool Unlocked = false;

    public virtual void Lock()
    {
        Unlocked = false;
    }

    public virtual void Unlock()
    {
        Unlocked = true;
        UnlockHappened?.Invoke();
    }

    public virtual void OnFieldChanged() { }
}
