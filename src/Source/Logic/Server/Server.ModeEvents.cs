/*
 * Editor asset that keeps a list of per-state event entries in step with the states of a chosen
 * game mode info. On each inspector validation, entries are compared by position and state type
 * name against the mode's states. Any mismatch, missing entry or extra entry rebuilds the list.
 * The rebuild carries over the events of entries whose type name still matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[CreateAssetMenu(fileName = "NewModeEvents", menuName = "SO/Game Mode/Mode Events", order = 51)]
public class ModeEvents : ScriptableObject
{
    public List<StateEvents> StatesEvents = new List<StateEvents>();

    [SerializeField] private bool _refreshEvents;
    [SerializeField] private GameModeInfo _modeInfo;

    private void OnValidate()
    {
        // Resetting the flag lets it act as a button: ticking it in the inspector triggers a
        // validation pass, and it clears itself.
        _refreshEvents = false;

        if (_modeInfo == null) return;

        bool statesChanged = false;

        for (int i = 0; i < _modeInfo.States.Count; i++)
        {
            if (StatesEvents.Count <= i)
            {
                statesChanged = true;
                break;
            }

            if (StatesEvents[i].TypeName != _modeInfo.States[i].GetType().ToString())
            {
                statesChanged = true;
                break;
            }
        }

        if (StatesEvents.Count > _modeInfo.States.Count)
        {
            statesChanged = true;
        }

        if (!statesChanged) return;
        
        UpdateStateEvents();
    }

    private void UpdateStateEvents()
    {
        List<StateEvents> stateEvents = new List<StateEvents>();
        stateEvents.AddRange(StatesEvents);

        StatesEvents.Clear();
        for (int i = 0; i < _modeInfo.States.Count; i++)
        {
            // Null state slots get no entry in the rebuilt list.
            if (_modeInfo.States[i] == null) continue;

            var nextEvent = new StateEvents
            {
                TypeName = _modeInfo.States[i].GetType().ToString(),
                Events = new List<GameEvent>()
            };

            // Old entries are matched by type name, not position, so reordered states keep their
            // events. An empty TypeName on the result means no match, and the new entry keeps an
            // empty event list.
            StateEvents existEvent = stateEvents.FirstOrDefault(k => k.TypeName == nextEvent.TypeName);
            if (!string.IsNullOrEmpty(existEvent.TypeName))
            {
                nextEvent.Events = existEvent.Events;
            }

            StatesEvents.Add(nextEvent);
        }
    }
}
