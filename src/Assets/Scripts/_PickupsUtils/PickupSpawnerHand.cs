/*
 * Spawns a pickup at the player's right hand on a client request, with server-side limits. The
 * request becomes a ServerRpc, which can be restricted to moderators. CheckAndSpawn then drops
 * destroyed entries from _lastSpawned and refuses when too many pickups are alive. If a daily
 * limit is set, it reads a stored per-user count asynchronously before spawning.
 * _dailyCheckPending stops a second request from starting another check until the first one
 * answers.
 */
using System;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

public class PickupSpawnerHand : NetworkBehaviour
{
    private const string _logStart = "[PickupSpawnerHand]";
    
    [SerializeField] private List<Pickup> _pickups = new List<Pickup>();
    [SerializeField] private PlayerData _data;
    [SerializeField] private int _limitSimultaneous;
    [SerializeField] private int _limitPerDay;
    [SerializeField] private bool _modOnly;

    private PickupSpawner _spawner;
    
    private readonly List<NetworkObject> _lastSpawned = new List<NetworkObject>();

    private bool _dailyCheckPending;

    /// <summary>
    /// Only the server builds the spawner, since spawning runs inside the ServerRpc.
    /// </summary>
    private void Awake()
    {
        if (Utils.IsServer)
            _spawner = new PickupSpawner(_pickups);
    }

    public void SpawnRequest()
    {
        SpawnServerRpc();
    }

    [ServerRpc]
    private void SpawnServerRpc()
    {
        if (_modOnly)
        {
            _data.NetworkPlayer.IfModDo(CheckAndSpawn);
            return;
        }
        
        CheckAndSpawn();
    }

    private void CheckAndSpawn()
    {
        Logger.Log($"{_logStart} [CheckAndSpawn]");

        LastSpawnedCleanNull();

        // A _limitSimultaneous of zero blocks every spawn, because a count of zero already meets
        // it.
        if (_lastSpawned.Count >= _limitSimultaneous)
        {
            Logger.Log($"{_logStart} {_lastSpawned.Count} pickups currently spawned >= {_limitSimultaneous}");
            return;
        }

        if (_limitPerDay > 0)
        {
            if (_dailyCheckPending)
            {
                Logger.Log($"{_logStart} daily limit check already in progress");
                return;
            }

            _dailyCheckPending = true;
            LimitPerDayCheck(Spawn);
            return;
        }
        
        Spawn();
    }

    private void Spawn()
    {
        NetworkObject no = _spawner.Spawn(_data.rightHandController.transform.position);
        
        if (no.TryGetComponent(out IBonus bonus))
            bonus.Init(OwnerClientId);
        
        _lastSpawned.Add(no);
    }

    /// <summary>
    /// The stored count is raised to amount + 1 before the spawn runs. Example: with a limit of 3,
    /// a stored 2 is saved as 3 and the pickup spawns; the next request reads 3 and stops.
    /// </summary>
    private void LimitPerDayCheck(Action onSuccess)
    {
        Logger.Log($"{_logStart} [LimitPerDayCheck]");
        
        GetSpawnedAmount((int amount) =>
        {
            _dailyCheckPending = false;
            Logger.Log($"{_logStart} Spawned amount {amount}");

            if (amount >= _limitPerDay)
            {
                Logger.Log($"{_logStart} amount >= {_limitPerDay} limit per day!");
                return;
            }
            
            SaveSpawnedAmount(amount + 1);
            onSuccess?.Invoke();
        });
    }

    private void SaveSpawnedAmount(int amount)
    {
        XsollaServer.SaveUserAttribute(_data.NetworkPlayer.XsollaID, 
            "PickupDailySpawnAmount", amount.ToString(), null, null);
    }

    /// <summary>
    /// A missing attribute counts as zero spawns. The last callback also clears the pending flag,
    /// so that path does not leave later requests blocked.
    /// </summary>
    private void GetSpawnedAmount(Action<int> onSuccess)
    {
        XsollaServer.GetUserAttribute(_data.NetworkPlayer.XsollaID, "PickupDailySpawnAmount",
            false,
            (string amount) =>
            {
                onSuccess?.Invoke(int.Parse(amount));
            }, 
            () =>
            {
                Logger.Log($"{_logStart} Attribute PickupDailySpawnAmount not found!");
                onSuccess?.Invoke(0);
            },
            () => _dailyCheckPending = false);
    }

    /// <summary>
    /// Destroyed NetworkObjects compare equal to null in Unity. Stepping i back rechecks the
    /// element that slid into the removed slot.
    /// </summary>
    private void LastSpawnedCleanNull()
    {
        for (int i = 0; i < _lastSpawned.Count; i++)
        {
            if (_lastSpawned[i] == null)
            {
                _lastSpawned.RemoveAt(i);
                i--;
            }
        }
    }
}
