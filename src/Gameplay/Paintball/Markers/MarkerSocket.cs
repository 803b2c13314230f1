/*
 * Runs a body socket for the local player's marker alongside a separate simple interactable that
 * recalls the marker into a hand. Trigger events remember the first hand on the Hands layer and
 * the first owned (or offline) marker whose root is on the Marker layer. Update enables the recall
 * interactable only while the socket is empty and that marker is farther than a third of the
 * player's height. Selecting the recall interactable cancels that selection, takes the marker from
 * any holder, moves it to the hand and has the hand select it. Most entry points return early for
 * remote players.
 */
using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit;

public class MarkerSocket : PlayerSocket
{
    [SerializeField]
    private PlayerData _data;
    [SerializeField]
    private XRSimpleInteractable _interactable;

    private HandController _handController;
    private Paintball_Marker _marker;

    private int _markerLayer;
    private int _handsLayer;

    private void Start()
    {
        // NameToLayer returns -1 for an unknown name, and then no collider's layer would match.
        _markerLayer = LayerMask.NameToLayer("Marker");
        _handsLayer = LayerMask.NameToLayer("Hands");

        HideInteractable();
        _interactable.enabled = false;
    }

    private void Update()
    {
        if (!_data.Player.IsLocalOrOffline)
        {
            return;
        }

        if (Socket.interactablesSelected.Count > 0)
        {
            return;
        }

        if (_marker == null)
        {
            return;
        }

        // For example, a playerHeight of 1.8 makes the threshold 0.6 m.
        if (Vector3.Distance(_marker.transform.position, transform.position) > _data.Player.playerHeight / 3)
        {
            _interactable.enabled = true;
        }
        else
        {
            _interactable.enabled = false;
        }
    }

    public void OnTriggerEnter(Collider other)
    {
        if (!_data.Player.IsLocalOrOffline)
        {
            return;
        }

        // Only the first hand is kept; later hands are ignored until the exit handler clears it.
        if (_handController == null && other.transform.gameObject.layer == _handsLayer)
        {
            _handController = other.transform.GetComponent<HandController>();

            Logger.Log($"[{"MarkerSocket"}] [OnTriggerEnter] HandInteractor initialized!");
        }

        // The root's layer is tested, so colliders on the marker's child parts also count.
        if (_marker == null && other.transform.root.gameObject.layer == _markerLayer)
        {
            var marker = other.transform.root.GetComponent<Paintball_Marker>();
            if (Utils.IsOffline || marker.IsOwner)
            {
                _marker = other.transform.root.GetComponent<Paintball_Marker>();

                Logger.Log($"[{"MarkerSocket"}] [OnTriggerEnter] Marker initialized!");
            }
        }
    }

    public void OnTriggerExit(Collider other)
    {
        if (!_data.Player.IsLocalOrOffline)
        {
            return;
        }

        if (_handController != null && other.transform.gameObject.layer == _handsLayer)
        {
            var interactor = other.transform.GetComponent<XRDirectInteractor>();
            if (_handController == interactor)
            {
                _handController = null;

                Logger.Log($"[{"MarkerSocket"}] [OnTriggerExit] HandInteractor removed!");
            }
        }
    }

    public void HoldMarker(SelectEnterEventArgs args)
    {
        if (!_data.Player.IsLocalOrOffline)
        {
            return;
        }

        if (args.interactableObject.transform.gameObject.TryGetComponent<Paintball_Marker>(out var marker))
        {
            // While socketed, the marker is shrunk to a tenth of its size and its visuals are
            // hidden. ReleaseMarker undoes both.
            marker.transform.localScale = Vector3.one * 0.1f;
            marker.UpdateVisualsState(false);
        }
    }

    public void ReleaseMarker(SelectExitEventArgs args)
    {
        if (!_data.Player.IsLocalOrOffline)
        {
            return;
        }

        if (args.interactableObject.transform.gameObject.TryGetComponent<Paintball_Marker>(out var marker))
        {
            marker.transform.localScale = Vector3.one;
            marker.UpdateVisualsState(true);
        }
    }

    public void OnInteractableSelectEntered(SelectEnterEventArgs args)
    {
        Logger.Log($"MarkerSocket OnInteractableSelectEntered " +
             $"Marker == null: {_marker == null}; ");

        // The recall selection is cancelled first so the simple interactable never stays selected,
        // even on the early returns below.
        CancelInteractableSelection(args.interactorObject);

        if (_marker == null)
        {
            return;
        }

        Logger.Log($"{"MarkerSocket"} Marker socket interactables count: {Socket.interactablesSelected.Count};" +
            $"Marker interactable interactors count: {_marker.Interactable.interactorsSelecting.Count}");

        // If someone already holds the marker and the socket is empty, the recall does nothing.
        if (_marker.Interactable.interactorsSelecting.Count > 0 && Socket.interactablesSelected.Count == 0)
        {
            return;
        }

        // The current selection is dropped before the marker is moved and rescaled, then the
        // interaction manager makes this interactor select it.
        Utils.CancelSelection(_marker.Interactable);

        _marker.transform.position = args.interactorObject.transform.position;
        _marker.transform.localScale = Vector3.one;
        _marker.UpdateVisualsState(true);

        _marker.Interactable.interactionManager.SelectEnter(args.interactorObject, _marker.Interactable);
    }

    private void CancelInteractableSelection(IXRSelectInteractor interactor)
    {
        _interactable.interactionManager.CancelInteractorSelection(interactor);
    }

    public void ShowInteractable()
    {
        _interactable.gameObject.SetActive(true);
    }

    public void HideInteractable()
    {
        _interactable.gameObject.SetActive(false);
    }

    public void UpdateInteractableState(bool state)
    {
        if (!_data.Player.IsLocalOrOffline)
        {
            return;
        }

        _interactable.enabled = state;
    }
}
