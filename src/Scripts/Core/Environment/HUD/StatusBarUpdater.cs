/*
 * Default logic behind StatusBar for modes with no special view. The constructor subscribes to the
 * interactor's state, winning-point and winner events, then pushes the current points. Points and
 * bars are written only while the bar is Active, with each bar sized as team points over
 * MaxPoints. A round timer is counted down locally and written only for spectator bars. Dispose
 * removes the subscriptions, and subclasses override the virtual steps to change what each event
 * does.
 */
using System;
using UnityEngine;


public class StatusBarUpdater : IDisposable
{
    #region Protected Variables
    protected float Timer;
    protected StatusBar Bar;
    protected ClientServerInteractor Interactor;
    protected bool CanSetTime;
    #endregion


    #region Constructors
    public StatusBarUpdater(StatusBar bar, ClientServerInteractor interactor)
    {
        Bar = bar;
        Interactor = interactor;
        // Only spectator bars show a timer, so every timer write is gated on this flag.
        CanSetTime = bar.SpectatorMode;
        Interactor.ModeStateChanged += OnStateChanged;
        Interactor.WinningPointsChanged += OnWinningPointsChanged;
        Interactor.GameWinnerSet += OnGameWinnerSet;

        // UpdateInfo is virtual, so these first calls already run a subclass override, and they
        // run before the subclass constructor body.
        OnWinningPointsChanged(TeamName.Red, Interactor.TeamAPoints);
        OnWinningPointsChanged(TeamName.Blue, Interactor.TeamBPoints);
    }
    #endregion


    #region Public Methods
    public virtual void Dispose()
    {
        if (Interactor != null)
        {
            Interactor.ModeStateChanged -= OnStateChanged;
            Interactor.GameWinnerSet -= OnGameWinnerSet;
            Interactor.WinningPointsChanged -= OnWinningPointsChanged;
        }
    }

    public virtual void OnPreparation()
    {
        if (CanSetTime)
            SetTimer(0);
    }

    public virtual void OnRoundStarted()
    {
        // The countdown always restarts from the mode's round length, even when the timer is not
        // shown.
        Timer = Bar.ModeInfo.TimeForRound;
        if (CanSetTime)
            SetTimer(Timer);
    }

    public virtual void Update(float deltaTime)
    {
        if (!CanSetTime)
            return;

        Timer -= deltaTime;

        // Clamps at zero. With 0.3 left and a 0.5 step, the timer shows 0 rather than going
        // negative.
        if (Timer < 0)
            Timer = 0;

        SetTimer(Timer);
    }
    #endregion


    #region Protected Methods
    protected virtual void SetTimer(float time)
    {
        TimeSpan timeSpan = TimeSpan.FromSeconds(time);
        // The colons are escaped for the custom TimeSpan format, so 90 seconds renders as
        // "00:01:30".
        Bar.RoundTimeView.text = Bar.RoundTimeViewStart + timeSpan.ToString(@"hh\:mm\:ss");
    }

    protected virtual void OnStateChanged(State state)
    {
        // Only the switch into Preparation refreshes points and bars. Other states leave the view
        // as it is.
        if (state is Preparation)
            UpdateInfo();
    }

    protected virtual void UpdateInfo()
    {
        if (!Bar.Active)
            return;

        UpdatePoints();
        UpdateProgressBars();
    }
    #endregion


    #region Private Methods
    private void OnWinningPointsChanged(TeamName teamName, int winningPoints)
    {
        UpdateInfo();
    }

    protected virtual void UpdatePoints()
    {
        Bar.TeamAPoints.text = Interactor.TeamAPoints.ToString();
        Bar.TeamBPoints.text = Interactor.TeamBPoints.ToString();

        Logger.Log($"[{nameof(StatusBarUpdater)}] Team red points changed to: {Interactor.TeamAPoints}");

        Logger.Log($"[{nameof(StatusBarUpdater)}] Team blue points changed to: {Interactor.TeamBPoints}");
    }

    protected virtual void UpdateProgressBars()
    {
        // Both values are read as floats so the division is not integer division. For example, 3
        // points with MaxPoints 10 gives a size of 0.3.
        float teamARatio = Interactor.TeamAPoints;
        float teamBRatio = Interactor.TeamBPoints;

        Bar.TeamAProgress.size = teamARatio / Bar.MaxPoints;
        Bar.TeamBProgress.size = teamBRatio / Bar.MaxPoints;

        Logger.Log($"[{nameof(StatusBarUpdater)}] Team red progress changed to: {Bar.TeamAProgress.size}");

        Logger.Log($"[{nameof(StatusBarUpdater)}] Team blue progress changed to: {Bar.TeamBProgress.size}");
    }

    private void OnGameWinnerSet(TeamName teamName)
    {
        UpdatePoints();
        if (teamName == TeamName.Red)
        {
            // The winner's bar is filled to 1 whatever its points, and any team other than Red
            // fills bar B.
            Bar.TeamAProgress.size = 1;
            return;
        }

        Bar.TeamBProgress.size = 1;
    }
    #endregion
}
