/*
 * Base contract for admin panel setting widgets: bind to server state, switch interactivity,
 * release bindings.
 */
using UnityEngine;

public abstract class AdminPanelSetting : MonoBehaviour
{
    public abstract void Init(ClientServerInteractor interactor, GameModeInfo info);

    public abstract void Dispose();

    public abstract void UpdateInteractableState(bool interactable);
}
