/*
 * A button shown only to moderators and always interactable. A press logs the event, asks the
 * local player's network object for a pickup spawn, and then lets the base class finish the
 * interaction.
 */
using UnityEngine;

public class SpawnPickupButton : PlayerInteractionButton
{
    private const string _logStart = "[SpawnPickupButton]";

    public override void UpdateActiveState()
    {
        if (!Local.Network.Moderator)
        {
            Hide();
            return;
        }

        Show();
    }

    public override void UpdateInteractableState()
    {
        Interactable = true;
    }

    protected override void OnInteractionHappened()
    {
        Logger.Log($"{_logStart} Pressed!");
        Local.Network.PickupSpawnRequest();
        base.OnInteractionHappened();
    }
}
