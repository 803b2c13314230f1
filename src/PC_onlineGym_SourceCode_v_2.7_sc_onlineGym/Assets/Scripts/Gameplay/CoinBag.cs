/*
 * Local coin bag pickup: when a collider on a layer in _layerMask enters, and its root has a
 * Player, the bag disables its own colliders, raises OnPickUp and passes Despawn to
 * Utils.WaitAndPerform with _feedbackDuration.
 */
using UnityEngine;

public class CoinBag : Reward
{
    [SerializeField] private LayerMask _layerMask;
    [SerializeField] private float _feedbackDuration;

    private const string _logStart = "[CoinBag]";
    private Collider[] _colliders;

    private void Awake() => _colliders = GetComponentsInChildren<Collider>();
    private void OnTriggerEnter(Collider other)
    {
        if (Utils.HasLayer(_layerMask, other.gameObject.layer))
        {
            if (other.transform.root.TryGetComponent<Player>(out _))
            {
                Logger.Log($"{_logStart} Player touched the coin bag");

                // Colliders go off first so no further trigger entry can repeat the pickup during
                // the feedback delay.
                DisableColliders();
                OnPickUp?.Invoke();
                Utils.WaitAndPerform(_feedbackDuration, Despawn);
            }
        }
    }
    private void Despawn() => Destroy(gameObject);
    private void DisableColliders()
    {
        if(_colliders != null && _colliders.Length > 0)
        {
            for (int i = 0; i < _colliders.Length; i++) _colliders[i].enabled = false;
        }
    }
}
