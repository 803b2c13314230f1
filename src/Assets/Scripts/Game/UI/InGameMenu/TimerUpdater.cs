/*
 * Counts down an HH:mm:ss time shown on two text fields. The constructor subscribes to mode state
 * changes, and each new state resets the time from the mode's configured duration. The owner must
 * call Update every frame and Dispose when done to unsubscribe.
 */
using System;
using TMPro;
using UnityEngine;

public class TimerUpdater
{
    private const string _logStart = "[TimerUpdater]";

    protected ClientServerInteractor Interactor;

    private readonly TMP_Text _timerOne;
    private readonly TMP_Text _timerTwo;
    private readonly GameModeInfo _modeInfo;

    private DateTime _time;

    public TimerUpdater(TMP_Text viewOne, TMP_Text viewTwo, ClientServerInteractor interactor, GameModeInfo modeInfo)
    {
        _timerOne = viewOne;
        _timerTwo = viewTwo;
        // Set before SubForEvents because that virtual call, including any subclass override, uses
        // Interactor.
        Interactor = interactor;
        _modeInfo = modeInfo;

        SubForEvents();
    }


    protected virtual void SubForEvents()
    {
        Interactor.ModeStateChanged += OnStateChanged;
    }

    protected virtual void UnsubFromEvents()
    {
        if (Interactor != null)
            Interactor.ModeStateChanged -= OnStateChanged;
    }

    public void Dispose()
    {
        UnsubFromEvents();
    }

    public virtual void Update(float deltaTime)
    {
        // Stops once hours, minutes and seconds are all zero, so the countdown ends with less than
        // a second left.
        if (_time.Hour == 0 && _time.Minute == 0 && _time.Second == 0)
            return;

        _time = _time.AddSeconds(deltaTime * -1);
        UpdateTimers();
    }

    private void OnStateChanged(State state)
    {
        SetTimeForState(state);
    }

    private void SetTimeForState(State state)
    {
        // States other than the three listed get 0, which shows 00:00:00 and stops the countdown.
        float time =    state is FirstPreparation ? _modeInfo.TimeForFirstPreparation :
                        state is Preparation ? _modeInfo.TimeForPreparation :
                        state is InRound ? _modeInfo.TimeForRound:
                        0;

        Logger.Log($"{_logStart} Setting timer to {time} seconds");
        SetTime(time);
        
    }

    protected void SetTime(float time)
    {
        // Stored as an offset from the zero DateTime, so 125 seconds formats as 00:02:05.
        _time = new DateTime().AddSeconds(time);
        UpdateTimers();
    }

    private void UpdateTimers()
    {
        string hours = _time.ToString("HH:mm:ss");
        _timerOne.text = hours;
        _timerTwo.text = hours;
    }
}
