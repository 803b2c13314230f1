/*
 * Runs a King of the Hill watch face. Before a round, the base updater counts down the time
 * returned for each preparation state. During a round, the base tick is skipped and the shown time
 * comes from the interactor's TeamHoldTimeChanged event instead. The left watch takes red team
 * updates and the right watch takes the others, and the colon in the time text is tinted with that
 * watch's team color. The constructor subscribes to the event and Dispose unsubscribes it.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Events;

public class WatchUpdaterKOTH : WatchUpdater
{
    private string _redHex;
    private string _blueHex;

    public WatchUpdaterKOTH(TMP_Text text, bool isLeft, ClientServerInteractor interactor, GameModeInfo modeInfo, Color red, Color blue) : base(text, isLeft, interactor, modeInfo)
    {
        _redHex = ColorUtility.ToHtmlStringRGB(red);
        _blueHex = ColorUtility.ToHtmlStringRGB(blue);
        interactor.TeamHoldTimeChanged += OnHoldTimeChanged;
    }

    /// <summary>
    /// In-round and unknown states both yield 0, because round time comes from hold-time events
    /// rather than a countdown.
    /// </summary>
    protected override float GetTimeForState(State state)
    {
        float res;

        switch (state)
        {
            case FirstPreparation:
                res = ModeInfo.TimeForFirstPreparation;
                break;
            case Preparation:
                res = ModeInfo.TimeForPreparation;
                break;
            case PlayersReady:
                res = ModeInfo.TimeForPlayersReady;
                break;
            case InRound:
                res = 0;
                break;
            default:
                res = 0;
                break;
        }

        return res;
    }

    public override void Dispose()
    {
        if(Interactor != null)
        {
            Interactor.TeamHoldTimeChanged -= OnHoldTimeChanged;
        }
        base.Dispose();
    }

    public override void Tick()
    {
        // During a round none of the base tick runs, so the displayed time changes only through
        // SetTime in the hold-time handlers.
        if(Interactor.CurrentState is InRound) { return; }
        base.Tick();
    }

    protected override void UpdateTimers()
    {
        base.UpdateTimers();
        if(!(Interactor.CurrentState is InRound)) { return; }
        // Expects the text to contain a colon. For "01:23" the result is
        // "01<color=#hex>:</color>23", using the hex of this watch's team.
        string[] split = TimeText.text.Split(':');
        string targetHex = IsLeft ? _redHex : _blueHex;
        string replaceColon = $"<color=#{targetHex}>:</color>";
        TimeText.text = $"{split[0]}{replaceColon}{split[1]}";
    }

    private void OnHoldTimeChanged(TeamName team, float time)
    {
        if(!(Interactor.CurrentState is InRound)) { return; }

        // Red goes to the A path and every other team to the B path. Each path then drops the
        // update on the watch of the other side.
        if(team == TeamName.Red) { OnHoldTimeChangedTeamA(time); return; }
        OnHoldTimeChangedTeamB(time);
    }

    private void OnHoldTimeChangedTeamA(float time)
    {
        if (IsRight) { return; }
        SetTime(time);
    }

    private void OnHoldTimeChangedTeamB(float time)
    {
        if (IsLeft) { return; }
        SetTime(time);
    }
}
