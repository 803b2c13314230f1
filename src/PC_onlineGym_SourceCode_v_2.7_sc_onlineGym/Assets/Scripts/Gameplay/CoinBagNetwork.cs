/*
 * Coin bag whose pickup is decided on the server. Colliders are gathered there in Awake, and
 * OnTriggerEnter returns at once elsewhere. The first living player to touch it, other than the
 * client id given to Init, gets the configured SKU and quantity through the server reward call;
 * the bag's colliders are then disabled and it despawns. Clients only learn of the pickup through
 * PlayFeedbackClientRpc, which raises OnPickUp. Separately, the bag destroys itself once
 * _destroyAfter seconds of FixedUpdate time pass, and it follows every additively loaded scene.
 */
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

public class CoinBagNetwork : NetworkBehaviour, IBonus
{
    [SerializeField] private LayerMask _layerMask;
    [SerializeField] private string _rewardSKU;
    [SerializeField] private int _rewardQuantity;
    [SerializeField] private float _feedbackDuration;
    [SerializeField] private float _destroyAfter;
    public UnityEvent OnPickUp;

    private const string _logStart = "[CoinBagNetwork]";
    /// <summary>
    /// The client id that cannot pick this bag up; it stays 0 until Init is called.
    /// </summary>
    private ulong _ownerId;
    private Collider[] _colliders;
    private float _passedTime;

    private void Awake()
    {
        if (Utils.IsNotServer) return;
        _colliders = GetComponentsInChildren<Collider>();
    }
    private void Start()
    {
        SceneManager.sceneLoaded += OnSceneLoaded;
    }
    public override void OnDestroy()
    {
        SceneManager.sceneLoaded -= OnSceneLoaded;
        base.OnDestroy();
    }
    public void Init(ulong ownerId) => _ownerId = ownerId;
    /// <summary>
    /// On each additive load the bag moves into the newly loaded scene, so it leaves with that
    /// scene's content.
    /// </summary>
    private void OnSceneLoaded(Scene scene, LoadSceneMode lsm)
    {
        if (lsm == LoadSceneMode.Additive)
        {
            SceneManager.MoveGameObjectToScene(gameObject, scene);
        }
    }
    /// <summary>
    /// Inside FixedUpdate, Time.deltaTime returns the fixed timestep, so this counts physics time
    /// toward _destroyAfter.
    /// </summary>
    private void FixedUpdate()
    {
        if (_passedTime >= _destroyAfter)
        {
            Logger.Log($"{_logStart} Destroying after {_destroyAfter} sec. of inactivity!");
            Despawn();
        }
        else 
            _passedTime += Time.deltaTime;
    }
    private void OnTriggerEnter(Collider other)
    {
        if (Utils.IsNotServer) return;
        if (Utils.HasLayer(_layerMask, other.gameObject.layer))
        {
            if (other.transform.root.TryGetComponent<Player>(out var player))
            {
                if (!player.Alive)
                {
                    return;
                }
                if (player.OwnerClientId != _ownerId)
                {
                    Logger.Log($"{_logStart} Player {player.OwnerClientId} touched the coin bag");

                    DisableColliders();
                    GiveReward(player);
                    if (Utils.HasClients) SendFeedback();
                    // Despawn waits 0.5 s beyond the feedback duration set for the clients.
                    Utils.WaitAndPerform(_feedbackDuration + 0.5f, Despawn);
                }
            }
        }
    }
    private void DisableColliders()
    {
        if (_colliders != null && _colliders.Length > 0)
        {
            for (int i = 0; i < _colliders.Length; i++) _colliders[i].enabled = false;
        }
    }
    private void GiveReward(Player player)
    {
        XsollaServer.GiveReward(player.Network.XsollaID, _rewardSKU, _rewardQuantity, "Coin bag reward");
    }
    private void SendFeedback()
    {
        PlayFeedbackClientRpc();
    }
    private void Despawn() => Destroy(gameObject);

    [ClientRpc]
    private void PlayFeedbackClientRpc()
    {
        // The event is skipped once networking is no longer listening.
        if (NetworkManager is null || !NetworkManager.IsListening) return;
        OnPickUp?.Invoke();
    }
}
