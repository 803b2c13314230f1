/*
 * Finds MonoBehaviours matching a runtime type, subclasses and interface implementers included, by
 * scanning the objects Unity finds on every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

public static class ObjectsRegistry
{
    public static bool TryGetObjectOfType(Type type, out MonoBehaviour result)
    {
        // Takes the first match in the order Unity returns; with no match, result is null and the
        // method returns false.
        result = Object.FindObjectsOfType<MonoBehaviour>().FirstOrDefault(type.IsInstanceOfType);
        return result != null;
    }

    public static bool TryGetObjectsOfType(Type type, out IReadOnlyList<MonoBehaviour> result)
    {
        result = Object.FindObjectsOfType<MonoBehaviour>().Where(type.IsInstanceOfType).ToList();
        return result.Count > 0;
    }
}
