/*
 * A follow container whose visuals object is supplied through UpdateVisuals; UpdateVisualState
 * toggles that object, or logs an error if none has been supplied yet.
 */
using UnityEngine;

public class StaminaBarContainer : FollowContainer
{
    private GameObject _visuals;
    public void UpdateVisuals(GameObject visuals)
    {
        _visuals = visuals;
    }
    public override void UpdateVisualState(bool state)
    {
        if(_visuals == null)
        {
            Logger.LogError($"[StaminaBarContainer] Visuals is null!", this);
            return;
        }
        _visuals.SetActive(state);
    }
}
