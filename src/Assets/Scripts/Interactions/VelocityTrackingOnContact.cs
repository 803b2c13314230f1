/*
 * Keeps a contact countdown that collisions with masked layers refill and FixedUpdate drains, and
 * switches the grab movement type while it lasts. Both steps act only on the offline copy or on a
 * copy owned by a client that is not the server.
 */
using Unity.Netcode;
using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit;

/// <summary>
/// Switches the grab movement type to velocity tracking for a while after the object touches a collider on the given layers,
/// then restores the original movement type.
/// </summary>
[RequireComponent(typeof(XRGrabInteractable), typeof(NetworkObject))]
public class VelocityTrackingOnContact : MonoBehaviour
{
    [SerializeField] private LayerMask _mask;

    private const XRBaseInteractable.MovementType _velocityTracking = XRBaseInteractable.MovementType.VelocityTracking;
    private NetworkObject _no;
    private XRGrabInteractable _interactable;
    private XRBaseInteractable.MovementType _startMovementType;

    private int _contacts;

    private bool LocalOrOffline => Utils.IsOffline || (_no.IsOwner && !_no.IsOwnedByServer);

    private void Awake()
    {
        _no = GetComponent<NetworkObject>();
        _interactable = GetComponent<XRGrabInteractable>();
        _startMovementType = _interactable.movementType;
    }

    private void FixedUpdate()
    {
        if (!LocalOrOffline) return;

        // Each matching collision sets the counter to 100. FixedUpdate keeps velocity tracking
        // while the counter runs from 99 down to 0, then restores the Awake movement type on the
        // next step; at a 0.02 s fixed timestep that takes about 2 seconds.
        _contacts--;
        if (_contacts < 0)
        {
            _contacts = 0;
            _interactable.movementType = _startMovementType;
        }
        else
        {
            _interactable.movementType = XRBaseInteractable.MovementType.VelocityTracking;
        }
    }

    public void OnCollision(CollisionEventArgs args)
    {
        if (!LocalOrOffline) return;
        if (Utils.HasLayer(_mask, args.Collision.gameObject.layer))
        {
            _contacts += 100;

            if (_contacts > 100)
            {
                _contacts = 100;
            }
        }
    }
}
