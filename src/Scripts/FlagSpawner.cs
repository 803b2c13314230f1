/*
 * Spawns a networked flag on the server and removes it at the end of each round. Init subscribes
 * once to the ClientServerInteractor found through ObjectsRegistry, and it does nothing on clients
 * or when called again. A PlayersReady state spawns a flag at a random spawn point, and EndOfRound
 * removes it. OnDisable unsubscribes.
 */
using System.Collections.Generic;
using UnityEngine;

public class FlagSpawner : MonoBehaviour
{
    [SerializeField] private Flag _flagTemplate;
    [SerializeField] private List<Transform> _spawnPoints;

    private ClientServerInteractor _interactor;
    private Flag _spawnedFlag;

    public void Init()
    {
        if (Utils.IsNotServer)
            return;

        if (_interactor != null)
            return;

        if (ObjectsRegistry.TryGetObjectOfType(typeof(ClientServerInteractor), out MonoBehaviour behavior))
        {
            _interactor = (ClientServerInteractor)behavior;
            _interactor.ModeStateChanged += OnModeStateChanged;
            Logger.Log(name + " is initialized");
        }
    }

    private void OnDisable()
    {
        if (_interactor != null)
            _interactor.ModeStateChanged -= OnModeStateChanged;
    }

    private void OnModeStateChanged(State state)
    {
        if (state is PlayersReady)
        {
            SpawnNewFlag();
        }
        else if (state is EndOfRound)
        {
            TryRemoveOldFlag();
        }
    }

    public void SpawnNewFlag()
    {
        Logger.Log("Spawning new flag");

        // The integer Random.Range excludes its maximum, so it picks an index from 0 to Count - 1;
        // an empty list throws.
        Transform spawnPoint = _spawnPoints[Random.Range(0, _spawnPoints.Count)];
        _spawnedFlag = Instantiate(_flagTemplate, spawnPoint.position, spawnPoint.transform.rotation);
        _spawnedFlag.Rigidbody.isKinematic = true;
        _spawnedFlag.NetworkObject.Spawn();
    }

    private void TryRemoveOldFlag()
    {
        if (_spawnedFlag == null)
        {
            return;
        }

        // Clients are made to drop the flag first, and it is destroyed 2 s later; the null check
        // covers a flag already destroyed in the meantime, for example by a FlagsBank.
        _spawnedFlag.CancelSelection();

        Utils.WaitAndPerform(2f, () =>
        {
            if (_spawnedFlag != null)
            {
                _spawnedFlag.Disappear();
            }
        });
    }
}
