/*
 * ScriptableObject event channel. Raise optionally logs, then notifies subscribers and passes the
 * asset's name.
 */
using UnityEngine;
using UnityEngine.Events;

[CreateAssetMenu(fileName = "NewEvent", menuName = "SO/Event", order = 51)]
public class GameEvent : ScriptableObject
{
    public event UnityAction<string> EventHappened;

    public void Raise(bool showLog = true)
    {
        if (showLog)
            Logger.Log($"[{name}] event happened!");

        EventHappened?.Invoke(name);
    }
}
