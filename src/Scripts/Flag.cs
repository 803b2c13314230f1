/*
 * Networked grabbable flag that keeps itself upright when it is not held. While a player holds it,
 * its colliders are off and its rotation is free. On release, physics resumes and it is set
 * upright again after _resetDelay unless it was grabbed again. CancelSelection on the server only
 * relays to clients through the RPC, and each client then drops its grab locally.
 * RemoveOwnershipServerRpc hands ownership back to the server and schedules the same delayed
 * uprighting.
 */
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit;

public class Flag : NetworkBehaviour
{
    [SerializeField] private Rigidbody _rb;
    [SerializeField] private float _resetDelay;
    [SerializeField] private XRGrabInteractable _interactable;
    [SerializeField] private List<Collider> _colliders;
    [SerializeField] private Vector3 _scoreParticlesOffset;

    public Rigidbody Rigidbody => _rb;
    public XRGrabInteractable Interactable => _interactable;
    public Vector3 ScoreParticlesPos => transform.position + _scoreParticlesOffset;

    private bool _inHand;

    private void FixedUpdate()
    {
        if (!IsOwnedByServer)
            return;

        // Try to keep flag up if not in hand
        if (Vector3.Dot(transform.up, Vector3.up) < 0.1f)
        {
            transform.up = Vector3.up;
            _rb.freezeRotation = true;
        }
    }

    public void OnSelectEntered()
    {
        UpdateCollidersState(false);
        _inHand = true;
        _rb.freezeRotation = false;
    }

    public void OnSelectExited()
    {
        UpdateCollidersState(true);
        _inHand = false;
        // Spawned flags start kinematic (see FlagSpawner), so releasing is what hands the body
        // over to physics.
        _rb.isKinematic = false;
        ResetStance();
    }

    private void ResetStance()
    {
        // The Unity null check skips the callback when the flag was destroyed during the wait, and
        // _inHand skips it when the flag was grabbed again.
        Utils.WaitAndPerform(_resetDelay, () =>
        {
            if (this == null)
                return;
            
            if (!_inHand)
            {
                transform.up = Vector3.up;
                _rb.freezeRotation = true;
            }
        });
    }

    public void CancelSelection()
    {
        // On the server this only relays to clients, and only when any are connected; the else
        // branch is what runs on each client.
        if (Utils.IsServer)
        {
            if (Utils.HasClients)
                CancelSelectionClientRpc();
        }
        else
        {
            if (_interactable.selectingInteractor != null)
            {
                Logger.Log("[Flag] Cancelling flag interaction");
                _interactable.selectingInteractor.interactionManager.CancelInteractableSelection(_interactable);
            }

            _interactable.colliders.Clear();
        }
    }

    [ClientRpc]
    public void CancelSelectionClientRpc()
    {
        CancelSelection();
    }

    public void Disappear()
    {
        Destroy(gameObject);
    }

    [ServerRpc]
    public void RemoveOwnershipServerRpc(NetworkObjectReference networkObjectReference)
    {
        if (networkObjectReference.TryGet(out NetworkObject networkObject))
        {
            if (networkObject.gameObject == null)
                return;
            
            networkObject.RemoveOwnership();
            ResetStance();
        }
    }

    private void UpdateCollidersState(bool state)
    {
        for (int i = 0; i < _colliders.Count; i++)
            _colliders[i].enabled = state;
    }
}
