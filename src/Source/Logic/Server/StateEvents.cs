/*
 * Serializable pairing of a type name with its game events.
 */
using System;
using System.Collections.Generic;

[Serializable]
public struct StateEvents
{
    public string TypeName;
    public List<GameEvent> Events;
}
