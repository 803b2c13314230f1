/*
 * Exposes serialized spawn transforms: a read-only view of the pod spawn points and a single
 * marker spawn point.
 */
using System.Collections.Generic;
using UnityEngine;

public class SpawnPoint : MonoBehaviour
{
    /// <summary>
    /// AsReadOnly wraps the live list, so callers see later changes but cannot edit it.
    /// </summary>
    public IReadOnlyList<Transform> PodsSpawnPoints => _podsSpawnPoints.AsReadOnly();
    public Transform MarkerSpawnPoint => _markerSpawnPoint;
    
    [SerializeField] private List<Transform> _podsSpawnPoints = new();
    [SerializeField] private Transform _markerSpawnPoint;
}
