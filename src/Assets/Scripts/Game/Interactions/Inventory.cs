/*
 * Tracks the one marker and the pods added from network objects. AddItem replaces the marker
 * without destroying the earlier one, adds each pod once, and ignores objects that have neither
 * component. Clear destroys every tracked object and empties the inventory.
 */
using Unity.Netcode;
using UnityEngine;
using System.Collections.Generic;

public class Inventory
{
    public Paintball_Marker Marker;
    public List<Paintball_Pod> Pods = new List<Paintball_Pod> ();
    public void AddItem(NetworkObject networkObject)
    {
        if (networkObject.TryGetComponent(out Paintball_Marker marker))
        {
            Marker = marker;
            return;
        }
        if (networkObject.TryGetComponent(out Paintball_Pod pod))
        {
            if (Pods.Contains(pod) == false) Pods.Add(pod);
            return;
        }
    }

    public void Clear()
    {
        // Unity's null check also skips objects that are already destroyed.
        if (Marker != null) Object.Destroy(Marker.gameObject);
        Marker = null;
        foreach (var pod in Pods)
        {
            if (pod != null) Object.Destroy(pod.gameObject);
        }
        Pods.Clear();
    }
}
