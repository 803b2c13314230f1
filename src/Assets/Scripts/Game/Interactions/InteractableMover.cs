/*
 * While the object is grabbed and _useUpdatePositionRotation is set, each physics step places it
 * at the position and rotation of the interactor holding it. The select events flip _inHand. The
 * move runs only for the network owner, unless the game is offline or no NetworkObject is
 * assigned.
 */
using Unity.Netcode;
using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit;

[RequireComponent(typeof(XRGrabInteractable), typeof(Rigidbody))]
public class InteractableMover : MonoBehaviour
{
    [SerializeField]
    private NetworkObject _networkObject;
    [SerializeField]
    private bool _useUpdatePositionRotation;

    private Rigidbody _rb;
    private XRGrabInteractable _interactable;

    private bool _inHand;

    private void Awake()
    {
        _rb = GetComponent<Rigidbody>();
        _interactable = GetComponent<XRGrabInteractable>();
    }

    private void OnEnable()
    {
        _interactable.selectEntered.AddListener(OnSelectEntered);
        _interactable.selectExited.AddListener(OnSelectExited);
    }

    private void OnDisable()
    {
        if (_interactable != null)
        {
            _interactable.selectEntered.RemoveListener(OnSelectEntered);
            _interactable.selectExited.RemoveListener(OnSelectExited);
        }
    }

    private void FixedUpdate()
    {
        if (Active())
        {
            UpdatePosition();
            UpdateRotation();
        }
    }

    private bool Active()
    {
        // Both a current grab and the serialized switch are required.
        bool fromState = _inHand && _useUpdatePositionRotation;
        // A missing NetworkObject counts as owned, so local-only objects still follow the hand.
        bool fromNetwork = _networkObject == null || _networkObject.IsOwner;

        return fromState && (Utils.IsOffline || fromNetwork);
    }

    private void UpdatePosition()
    {
        // selectingInteractor is read only after Active has confirmed a grab through _inHand.
        Vector3 target = _interactable.selectingInteractor.transform.position;
        // Writing the transform directly places the body without giving the Rigidbody any
        // velocity.
        _rb.transform.position = target;
    }

    private void UpdateRotation()
    {
        Quaternion target = _interactable.selectingInteractor.transform.rotation;
        _rb.transform.rotation = target;
    }

    private void OnSelectEntered(SelectEnterEventArgs eventArgs)
    {
        _inHand = true;
    }

    private void OnSelectExited(SelectExitEventArgs eventArgs)
    {
        _inHand = false;
    }
}
