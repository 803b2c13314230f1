/*
 * Picks a pickup prefab by chance, instantiates it and, on the server, spawns it over the network.
 * Despawn simply destroys the object.
 */
using System;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using Random = UnityEngine.Random;

[Serializable]
public class Pickup
{
    public NetworkObject NetworkObject;
    [SnapRange(0, 100, 1)]
    public int Chance;
}

public class PickupSpawner
{
    private readonly List<Pickup> _pickups = new List<Pickup>();
    
    public PickupSpawner(List<Pickup> pickupsRange)
    {
        _pickups.AddRange(pickupsRange);
    }
    
    public NetworkObject Spawn(Vector3 position)
    {
        NetworkObject no = MonoBehaviour.Instantiate(RandomPickup().NetworkObject,
            position, Quaternion.identity);

        if (Utils.IsServer)
            no.Spawn();
        
        return no;
    }

    public void Despawn(NetworkObject no)
    {
        if (no == null)
            return;
        
        MonoBehaviour.Destroy(no.gameObject);
    }

    /// <summary>
    /// Chances are not cumulative: the first entry whose Chance is at least a roll of 1 to 100
    /// wins. With chances 30 and 80, a roll of 20 picks the first, 50 picks the second, and 90
    /// falls through to a uniform pick.
    /// </summary>
    private Pickup RandomPickup()
    {
        int rand = Random.Range(1, 101);

        for (int i = 0; i < _pickups.Count; i++)
        {
            if (rand <= _pickups[i].Chance)
                return _pickups[i];
        }

        return _pickups[Random.Range(0, _pickups.Count)];
    }
}
