/*
 * Trigger zone that, while active, accepts flags entering it. For each flag it waits briefly,
 * removes the flag, marks the round as scored and raises FlagAdded and FlagObtained. _pendingFlags
 * keeps a flag from being counted twice while its wait runs. The player who owns the flag also
 * gets score particles and the local objective event half a second later. ResetState clears the
 * per-round mark, and Activate or Deactivate only control whether new entries are accepted.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

public class FlagsBank : MonoBehaviour
{
    public UnityEvent FlagAdded;

    public event UnityAction FlagObtained;

    [SerializeField] private GameEvent _localObjectiveCompleted;
    [SerializeField] private ParticleSystem _scoreParticles;
    
    public bool AddedThisRound => _addedThisRound;

    private const float _serverWaitTime = 1f;
    private const float _clientWaitTime = 0.5f;
    
    private bool _addedThisRound;
    private bool _active;
    private readonly HashSet<Flag> _pendingFlags = new HashSet<Flag>();

    private void OnTriggerEnter(Collider other)
    {
        if (!_active)
            return;

        // HashSet.Add returns false for a flag that is already pending, so repeated trigger hits
        // from several colliders start only one routine.
        if (other.TryGetComponent<Flag>(out Flag flag) && _pendingFlags.Add(flag))
        {
            StartCoroutine(RemoveFlagRoutine(Utils.IsServer, flag));
            Logger.Log("Flag added to " + gameObject.name);
        }
    }

    public void ResetState()
    {
        _addedThisRound = false;
    }

    public void Activate()
    {
        _active = true;
    }
    
    public void Deactivate()
    {
        _active = false;
    }

    private IEnumerator RemoveFlagRoutine(bool isServer, Flag flag)
    {
        // The server waits 1 s and clients wait 0.5 s before removing the flag.
        float waitTime = isServer ? _serverWaitTime : _clientWaitTime;
        yield return Utils.WaitForSeconds(waitTime);
        _pendingFlags.Remove(flag);

        _addedThisRound = true;

        // Ownership and the particle position are read before RemoveFlag, because on the server
        // that call destroys the flag object.
        bool local = flag.IsOwner;
        Vector3 scorePos = flag.ScoreParticlesPos;
        RemoveFlag(flag);

        if (local)
        {
            Utils.WaitAndPerform(_clientWaitTime, () =>
            {
                _scoreParticles.transform.position = scorePos;
                _scoreParticles.Play();
                _localObjectiveCompleted.Raise(true);
            });
        }

        FlagAdded?.Invoke();
        FlagObtained?.Invoke();
    }

    private void RemoveFlag(Flag flag)
    {
        // Clients only drop their grab, and only the server destroys the object.
        if (Utils.IsNotServer)
            flag.CancelSelection();

        if (Utils.IsServer)
        {
            if (flag != null)
                Destroy(flag.gameObject);
        }
    }
}
