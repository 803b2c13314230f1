/*
 * Mode-specific status bar updaters. The Kill Confirmed updater shows collected tag counts instead
 * of points, with bars sized as tags over TagsToWinKC. It disables the base points path so
 * winning-point events cannot overwrite the tag view. The KOTH updater keeps the base points
 * labels but drives the bars from hold time, updating them whenever hold time changes. The XBall
 * updater takes its timer from the interactor's XBallTimeChanged event instead of counting down
 * locally.
 */
using UnityEngine;


public class StatusBarUpdaterKC : StatusBarUpdater
{
    #region Constructors
    public StatusBarUpdaterKC(StatusBar bar, ClientServerInteractor interactor) : base(bar, interactor)
    {
        Interactor.TeamTagsChanged += OnTeamTagsChanged;
        // Seeds both labels and bars with the current tag counts, since the event reports only
        // changes.
        OnTeamTagsChanged(TeamName.Red, Interactor.TeamATags);
        OnTeamTagsChanged(TeamName.Blue, Interactor.TeamBTags);
    }
    #endregion


    #region Public Methods
    public override void Dispose()
    {
        if (Interactor != null)
            Interactor.TeamTagsChanged -= OnTeamTagsChanged;

        base.Dispose();
    }
    #endregion


    #region Protected Methods
    protected override void OnStateChanged(State state)
    {
        if (state is Preparation)
        {
            // Preparation only clears the bars. The tag labels keep their values until the next
            // tag change.
            Bar.TeamAProgress.size = 0f;
            Bar.TeamBProgress.size = 0f;
        }
    }

    /// <summary>
    /// Disabled so the base winning-point and state events do not touch the tag labels and bars.
    /// </summary>
    protected override void UpdateInfo()
    {
        return;
    }

    protected override void UpdatePoints()
    {
        return;
    }

    protected override void UpdateProgressBars()
    {
        // The float cast avoids integer division, so 4 tags with TagsToWinKC 10 gives 0.4.
        float teamARatio = Interactor.TeamATags / (float)Interactor.TagsToWinKC;
        float teamBRatio = Interactor.TeamBTags / (float)Interactor.TagsToWinKC;

        Bar.TeamAProgress.size = teamARatio;
        Bar.TeamBProgress.size = teamBRatio;
    }
    #endregion


    #region Private Methods
    private void OnTeamTagsChanged(TeamName team, int count)
    {
        // Any team other than Red writes to the B label.
        var teamText = (team == TeamName.Red) ? Bar.TeamAPoints : Bar.TeamBPoints;
        teamText.text = count.ToString();
        UpdateProgressBars();
    }
    #endregion
}

public class StatusBarUpdaterKOTH : StatusBarUpdater
{
    #region Constructors
    public StatusBarUpdaterKOTH(StatusBar bar, ClientServerInteractor interactor) : base(bar, interactor)
    {
        Interactor.TeamHoldTimeChanged += OnHoldTimeChanged;
    }
    #endregion


    #region Public Methods
    public override void Dispose()
    {
        // Unsubscribing after the base call is enough, because all subscriptions here are removed
        // by name.
        base.Dispose();

        if (Interactor != null)
            Interactor.TeamHoldTimeChanged -= OnHoldTimeChanged;
    }
    #endregion


    #region Protected Methods
    protected override void OnStateChanged(State state)
    {
        if (state is Preparation)
        {
            // This does not call the base, so points refresh here without the Bar.Active check,
            // and the hold bars are cleared.
            UpdatePoints();
            Bar.TeamAProgress.size = 0f;
            Bar.TeamBProgress.size = 0f;
            return;
        }
    }

    /// <summary>
    /// Skips UpdateProgressBars, so winning-point changes do not resize the hold-time bars.
    /// </summary>
    protected override void UpdateInfo()
    {
        if (!Bar.Active)
            return;

        UpdatePoints();
    }

    protected override void UpdateProgressBars()
    {
        float teamARatio = Interactor.TeamAHoldTime / Interactor.TimeToHoldKOTH;
        float teamBRatio = Interactor.TeamBHoldTime / Interactor.TimeToHoldKOTH;

        Bar.TeamAProgress.size = teamARatio;
        Bar.TeamBProgress.size = teamBRatio;
    }
    #endregion


    #region Private Methods
    private void OnHoldTimeChanged(TeamName teamName, float time)
    {
        UpdateProgressBars();
    }
    #endregion
}

public class StatusBarUpdaterXBall : StatusBarUpdater
{
    #region Constructors
    public StatusBarUpdaterXBall(StatusBar bar, ClientServerInteractor interactor) : base(bar, interactor)
    {
        // Only spectator bars subscribe. Dispose removes the handler either way, and removing a
        // handler that was never added has no effect.
        if (CanSetTime)
            interactor.XBallTimeChanged += OnXBallTimeChanged;
    }
    #endregion


    #region Public Methods
    public override void Dispose()
    {
        base.Dispose();

        if (Interactor != null)
            Interactor.XBallTimeChanged -= OnXBallTimeChanged;
    }
    #endregion


    #region Protected Methods
    /// <summary>
    /// Left empty because the XBall timer comes only from XBallTimeChanged, not from round start or
    /// preparation.
    /// </summary>
    public override void OnPreparation()
    {

    }

    public override void OnRoundStarted()
    {

    }
    #endregion


    #region Private Methods
    private void OnXBallTimeChanged(float time)
    {
        if (CanSetTime)
            SetTimer(time);
    }

    /// <summary>
    /// Empty, so the local countdown never runs for XBall.
    /// </summary>
    public override void Update(float deltaTime)
    {

    }
    #endregion
}
