/*
 * Maps named game events to inspector-set UnityEvents: each listened GameEvent passes a name, and
 * the first UnityEvents entry with that name is invoked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;

public class EventsReceiver : MonoBehaviour
{
    [SerializeField]
    private List<GameEvent> _eventsToListen = new List<GameEvent>();

    [Serializable]
    public struct UnityGameEvent
    {
        public string Name;
        public UnityEvent Event;
    }

    public List<UnityGameEvent> UnityEvents = new List<UnityGameEvent>();

    private void OnEnable()
    {
        foreach (var gEvent in _eventsToListen)
        {
            // Removing before adding keeps one subscription across repeated enables; handlers
            // detach only in OnDestroy.
            gEvent.EventHappened -= OnEventHappened;
            gEvent.EventHappened += OnEventHappened;
        }
    }

    private void OnDestroy()
    {
        foreach (var gEvent in _eventsToListen)
        {
            gEvent.EventHappened -= OnEventHappened;
        }
    }

    private void OnEventHappened(string eventName)
    {
        var invokable = UnityEvents.FirstOrDefault((k) => k.Name == eventName);

        // With no match, FirstOrDefault returns a default struct whose Name is null, which this
        // test rejects.
        if (!string.IsNullOrEmpty(invokable.Name))
        {
            invokable.Event?.Invoke();
        }
    }
}
