/*
 * Wraps an XRSocketInteractor and filters its select events before forwarding them. A marker gets
 * its visuals hidden on its owner or offline and has position tracking turned on. A pod without
 * balls is refused on entry by cancelling the selection, and its exit is not forwarded. Objects
 * without a NetworkObject, or without either component, raise nothing.
 */
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.XR.Interaction.Toolkit;

public class PlayerSocket : MonoBehaviour
{
    [SerializeField]
    protected XRSocketInteractor Socket;
    /// <summary>
    /// Exposes the socket so PodBelt can search for busy and empty sockets.
    /// </summary>
    public XRSocketInteractor SocketInteractor => Socket;

    public event UnityAction<IXRSelectInteractable> SelectEntered;
    public event UnityAction<IXRSelectInteractable> SelectExited;

    public virtual void OnSelectEntered(SelectEnterEventArgs eventArgs)
    {
        if (eventArgs.interactableObject.transform.TryGetComponent(out NetworkObject networkObject))
        {
            if (networkObject.TryGetComponent(out Paintball_Marker marker))
            {
                // Only the owning client, or offline play, changes the marker's visuals here.
                if (marker.IsOwner || Utils.IsOffline)
                {
                    marker.UpdateVisualsState(false);
                }

                marker.Interactable.trackPosition = true;

                SelectEntered?.Invoke(eventArgs.interactableObject);
            }
            else if (networkObject.TryGetComponent(out Paintball_Pod pod))
            {
                if (!pod.HaveBalls)
                {
                    // Returning before SelectEntered means PodBelt never counts a pod without
                    // balls.
                    Socket.interactionManager.CancelInteractableSelection(pod.Interactable);
                    return;
                }

                SelectEntered?.Invoke(eventArgs.interactableObject);
            }
        }
    }

    public virtual void OnSelectExited(SelectExitEventArgs eventArgs)
    {
        if (eventArgs.interactableObject.transform.TryGetComponent(out NetworkObject networkObject))
        {
            if (networkObject.TryGetComponent(out Paintball_Marker marker))
            {
                if (marker.IsOwner || Utils.IsOffline)
                {
                    marker.UpdateVisualsState(true);
                }

                SelectExited?.Invoke(eventArgs.interactableObject);
            }
            else if (networkObject.TryGetComponent(out Paintball_Pod pod))
            {
                // Exits of pods without balls are not forwarded, which matches the entry rule.
                if (!pod.HaveBalls)
                {
                    return;
                }

                SelectExited?.Invoke(eventArgs.interactableObject);
            }
        }
    }
}
