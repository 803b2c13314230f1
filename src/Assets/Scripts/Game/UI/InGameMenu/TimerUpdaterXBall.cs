/*
 * Variant whose time comes only from the interactor's XBallTimeChanged event instead of mode
 * states. Update does nothing, so the shown time changes only when a new value arrives.
 */
using TMPro;
using UnityEngine;

public class TimerUpdaterXBall : TimerUpdater
{
    public TimerUpdaterXBall(TMP_Text viewOne, TMP_Text viewTwo, ClientServerInteractor interactor, GameModeInfo modeInfo) : 
        base(viewOne, viewTwo, interactor, modeInfo)
    {
    }

    protected override void SubForEvents()
    {
        // Does not call base, so ModeStateChanged is never subscribed.
        Interactor.XBallTimeChanged += OnXBallTimerChanged;
    }

    protected override void UnsubFromEvents()
    {
        if (Interactor != null)
            Interactor.XBallTimeChanged -= OnXBallTimerChanged;
    }

    public override void Update(float deltaTime)
    {
        return;
    }

    private void OnXBallTimerChanged(float time)
    {
        SetTime(time);
    }
}
