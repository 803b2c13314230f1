/*
 * Counts down a TMP text timer for the watch. Each ModeStateChanged picks a duration from
 * GameModeInfo, or 0 for other states. The duration is stored as a DateTime offset from the
 * default date and shown as m:ss. Tick subtracts frame time while any whole hour, minute or second
 * remains. Dispose unsubscribes, and subclasses may override the state mapping, text output, tick
 * and disposal.
 */
using System;
using TMPro;
using UnityEngine;

public class WatchUpdater : IDisposable
{
	private DateTime _time;
    protected TMP_Text TimeText;
    protected bool IsLeft;
    protected bool IsRight => !IsLeft;
    protected ClientServerInteractor Interactor;
    protected GameModeInfo ModeInfo;

    public WatchUpdater(TMP_Text text, bool isLeft, ClientServerInteractor interactor, GameModeInfo modeInfo)
    {
        TimeText = text;
        IsLeft = isLeft;
        Interactor = interactor;
        ModeInfo = modeInfo;
        Interactor.ModeStateChanged += OnStateChanged;
    }

    public void UpdateTextSource(TMP_Text text)
    {
        TimeText = text;
    }

    public virtual void Dispose()
    {
        if(Interactor != null)
            Interactor.ModeStateChanged -= OnStateChanged;
    }
    
    private void OnStateChanged(State state)
    {
        SetTimeForState(state);
    }

    private void SetTimeForState(State state)
    {
        float time = GetTimeForState(state);
        Logger.Log($"[{nameof(WatchUpdater)}] Setting timer to {time} seconds");
        SetTime(time);
    }
    
    protected virtual float GetTimeForState(State state)
    {
        return state switch
        {
            FirstPreparation =>   ModeInfo.TimeForFirstPreparation,
            Preparation =>        ModeInfo.TimeForPreparation,
            PlayersReady =>       ModeInfo.TimeForPlayersReady,
            InRound =>            ModeInfo.TimeForRound,
            _ =>                  0
        };
    }
    
    protected void SetTime(float time)
    {
        // 90 seconds becomes 00:01:30 and shows "1:30". Because the format omits hours, 3700
        // seconds shows "1:40".
        _time = new DateTime().AddSeconds(time);
        UpdateTimers();
    }

    protected virtual void UpdateTimers()
    {
        string format = _time.ToString("m:ss"); 
        TimeText.text = format;
    }

    public virtual void Tick()
    {
        // Counting stops once less than one whole second remains, so 0.4 s left displays "0:00"
        // and is not reduced further.
        if (_time.Hour > 0 || _time.Minute > 0 || _time.Second > 0)
        {
            _time = _time.AddSeconds(Time.deltaTime * -1.0f);
            UpdateTimers();
        }
    }
}
