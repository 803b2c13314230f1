using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

public class PickupSpawnerPoint : MonoBehaviour
{
    private const string _logStart = "[PickupSpawnerPoint]";
    
    [SerializeField] private List<Pickup> _pickups = new List<Pickup>();

    private PickupSpawner _spawner;
    private NetworkObject _cur;

    /// <summary>
    /// Off the server there is no spawner, so Spawn only logs.
    /// </summary>
    private void Awake()
    {
        if (Utils.IsServer)
            _spawner = new PickupSpawner(_pickups);
    }

    public void Spawn()
    {
        if (_spawner == null)
        {
            Logger.Log($"{_logStart} Spawner is null!");
            return;
        }
        
        // Removes the previous pickup first, so each point holds at most one. Despawn ignores the
        // null left before the first spawn.
        _spawner.Despawn(_cur);
        _cur = _spawner.Spawn(transform.position);
    }
}
