/*
 * Activate, given the grabbing interactor, records the player's root Rigidbody and the interactor
 * as target, and turns off the grab's own position tracking. Each physics step then pushes the
 * Rigidbody toward the target with a velocity change, and Deactivate gives tracking back to
 * XRGrabInteractable. Independently, just before each render, if the player's body is moving and
 * something holds the object, the transform is snapped to the first selecting interactor.
 */
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit;

public class InteractableVelocityMover : MonoBehaviour
{
    [SerializeField]
    private Rigidbody _rb;
    [SerializeField]
    private XRGrabInteractable _interactable;
    [SerializeField]
    private float _dvd;
    [SerializeField]
    private float _velocityMultiplier;
    private bool _active;
    private Rigidbody _playerRb;
    private Transform _target;
    private Transform _attach;

    private void Awake()
    {
        // The handler is added in Awake and removed in OnDestroy, so the render-time snap runs
        // even while the component is disabled.
        Application.onBeforeRender += OnBeforeRender;
    }

    private void OnDestroy()
    {
        Application.onBeforeRender -= OnBeforeRender;
    }

    public void Activate(IXRSelectInteractor interactor)
    {
        // The player's Rigidbody is looked up on the interactor's root. If there is none,
        // OnBeforeRender never snaps.
        _playerRb = interactor.transform.root.GetComponent<Rigidbody>();
        _attach = _interactable.attachTransform;
        _target = interactor.transform;

        _active = true;
        _interactable.trackPosition = false;
    }

    public void Deactivate()
    {
        _active = false;
        _interactable.trackPosition = true;
    }

    public void FixedUpdate()
    {
        if (_active == false)
            return;

        Logger.Log($"Player velocity: {_playerRb.velocity.magnitude}; Interactable velocity: {_rb.velocity.magnitude}");

        _rb.velocity = Vector3.zero;

        // This is the velocity needed to reach the target in one step: a 0.1 m gap at a 0.02 s
        // step gives 5 m/s.
        Vector3 velocity = (_target.position - transform.position) / Time.deltaTime;
        // Velocity was just zeroed, so this is the desired velocity divided by _dvd. With _dvd 2,
        // the 5 m/s above becomes a 2.5 m/s change.
        Vector3 force = (velocity - _rb.velocity) / _dvd;
        _rb.AddForce(force, ForceMode.VelocityChange);
        _rb.velocity = Vector3.zero;
    }

    private void OnBeforeRender()
    {
        if (_playerRb != null && _playerRb.velocity.magnitude > 0 && _interactable.interactorsSelecting.Count > 0)
        {
            Vector3 target = _interactable.interactorsSelecting[0].transform.position;
            transform.position = target;
        }
    }
}
