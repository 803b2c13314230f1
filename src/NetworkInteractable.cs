/*
 * Shares grabbing of a networked XR object between clients. On each client's FixedUpdate, a
 * server-owned object stays grabbable. An owned object stays grabbable locally while telling other
 * clients it is not. Other clients follow InteractableForOthers. If the owner leaves the object
 * unheld for _shareAfterUnuseTime, it asks the server to take ownership back.
 */
using Unity.Netcode;
using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit;

public class NetworkInteractable : NetworkBehaviour
{
    /// <summary>
    /// Only the owning client may write it. It holds the inverse of the owner's local enabled
    /// state.
    /// </summary>
    public NetworkVariable<bool> InteractableForOthers = new(true, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);

    /// <summary>
    /// Always true offline, so the unused timer never expires there.
    /// </summary>
    private bool OwnerInHand => Utils.IsOffline || (IsOwner && _interactable.interactorsSelecting.Count > 0);

    [SerializeField] private NetworkObject _networkObject;
    [SerializeField] private XRGrabInteractable _interactable;
    [SerializeField] private Rigidbody _rb;
    [SerializeField] private float _shareAfterUnuseTime;

    private float _notUsedTime;

    private void Start()
    {
        // The server instance never subscribes, which matches the IsNotServer check in OnDestroy.
        if(Utils.IsServer)
            return;

        _interactable.selectEntered.AddListener(OnSelectEntered);
        _interactable.selectExited.AddListener(OnSelectExited);

        InteractableForOthers.OnValueChanged += OnInteractableForOthersChanged;
    }

    public override void OnDestroy()
    {
        if (Utils.IsNotServer)
        {
            if (_interactable != null)
            {
                _interactable.selectEntered.RemoveListener(OnSelectEntered);
                _interactable.selectExited.RemoveListener(OnSelectExited);

                Utils.CancelSelection(_interactable);
            }

            InteractableForOthers.OnValueChanged -= OnInteractableForOthersChanged;
        }

        base.OnDestroy();
    }

    private void FixedUpdate()
    {
        if (IsServer)
            return;

        if (IsOwnedByServer)
        {
            UpdateInteractableState(true);
        }
        else if (IsOwner)
        {
            UpdateInteractableState(true);
            UpdateNotUsedTimer();
        }
        else
        {
            _interactable.enabled = InteractableForOthers.Value;
        }
    }

    public override void OnLostOwnership()
    {
        // Once another peer owns the object, the local rigidbody is no longer moved by physics.
        _rb.isKinematic = true;
        base.OnLostOwnership();
    }

    private void UpdateNotUsedTimer()
    {
        if (OwnerInHand)
        {
            _notUsedTime = 0f;
            return;
        }

        // Time.deltaTime is the fixed step here. With a 5-second threshold, about 5 unheld seconds
        // send one request, and then the count restarts.
        if (_notUsedTime >= _shareAfterUnuseTime)
        {
            _notUsedTime = 0f;
            ShareServerRpc();
        }
        else
            _notUsedTime += Time.deltaTime;
    }

    public void UpdateInteractableState(bool state)
    {
        _interactable.enabled = state;

        if (Utils.IsOnline)
        {
            // The comparison skips rewriting an unchanged value. IsOwner is needed because only
            // the owner may write.
            if (IsOwner && InteractableForOthers.Value != !state)
                InteractableForOthers.Value = !state;
        }
    }

    private void OnInteractableForOthersChanged(bool prevValue, bool newValue)
    {
        if (prevValue == newValue) return;

        Logger.Log($"[{gameObject.name}] [Owner {OwnerClientId}] InteractableForOthers changed to: {newValue}");
    }

    [ServerRpc]
    private void ShareServerRpc()
    {
        // Client ID 0 is the server's own client ID in Netcode.
        NetworkObject.ChangeOwnership(0);
    }

    private void OnSelectEntered(SelectEnterEventArgs args)
    {
        // Colliders turn off only for an interactor that carries a HandController. Release always
        // turns them back on and makes the body dynamic.
        if (_interactable.selectingInteractor != null && _interactable.selectingInteractor.transform.transform.TryGetComponent(out HandController hc))
            UpdateInteractableColliders(false);
    }

    private void OnSelectExited(SelectExitEventArgs args)
    {
        _rb.isKinematic = false;
        UpdateInteractableColliders(true);
    }

    private void UpdateInteractableColliders(bool state)
    {
        for (int i = 0; i < _interactable.colliders.Count; i++)
        {
            _interactable.colliders[i].enabled = state;
        }
    }
}
