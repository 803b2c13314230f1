/*
 * Runs a king-of-the-hill round. Once the round is entered, it looks up the registered capture
 * point. The round ends through the first possible next state when the point's hold time passes,
 * or when a team that has passed its hold time captures the point. If the hold time passes while
 * both teams have progress, it sets an overtime flag for the trailing team and the round
 * continues. Every exit clears those flags. The kill and team-size overrides are empty, so those
 * events do nothing in this round.
 */
using System;
using UnityEngine;
using UnityEngine.Events;

[CreateAssetMenu(fileName = "NewState", menuName = "SO/Game Mode/States/InRoundKOTH", order = 51)]
public class InRoundKOTH : InRound
{
    private CapturePoint _capturePoint;
    private bool _overtimeRedHappened;
    private bool _overtimeBlueHappened;

    public override void OnEnteredFinished()
    {
        if (ObjectsRegistry.TryGetObjectOfType(typeof(CapturePoint), out MonoBehaviour result))
        {
            _capturePoint = (CapturePoint)result;
            _capturePoint.HoldTimePassed += OnHoldTimePassed;
            _capturePoint.PointCaptured += OnPointCaptured;
            Logger.Log($"[{nameof(InRoundKOTH)}] [OnEnteredFinished] Found Capture Point!");
        }
    }

    protected override void UnsubscribeFromEvents()
    {
        if (_capturePoint != null)
        {
            _capturePoint.HoldTimePassed -= OnHoldTimePassed;
            _capturePoint.PointCaptured -= OnPointCaptured;
        }

        base.UnsubscribeFromEvents();
    }

    private void OnPointCaptured(TeamName team)
    {
        // A capture is ignored until at least one team's hold time has passed.
        if (!_capturePoint.HoldTimePassedRed && !_capturePoint.HoldTimePassedBlue) return;

        bool isTeamRed = team == TeamName.Red;
        
        // Only the team whose own hold time passed ends the round by capturing. For example, Blue
        // capturing while only HoldTimePassedRed is set does nothing.
        if (isTeamRed && _capturePoint.HoldTimePassedRed)
        {
            OnExited(this, PossibleNextStates[0]);
        }
        else if (!isTeamRed && _capturePoint.HoldTimePassedBlue)
        {
            OnExited(this, PossibleNextStates[0]);
        }
    }

    private void OnHoldTimePassed(TeamName team, float redProgress, float blueProgress)
    {
        // Progress above zero on both sides means the point is contested. The side with less
        // progress gets the overtime flag (red 0.7, blue 0.3 flags blue), equal progress flags
        // neither, and the method returns without exiting.
        if (redProgress > 0 && blueProgress > 0)
        {
            if (redProgress > blueProgress) _overtimeBlueHappened = true;
            else if (blueProgress > redProgress) _overtimeRedHappened = true;
            Logger.Log($"[{nameof(InRoundKOTH)}] [OnHoldTimePassed] One team's hold time is passed but the other team is capturing the point!");
            Logger.Log($"[{nameof(InRoundKOTH)}] [{nameof(OnHoldTimePassed)}] Progress red: {redProgress}; Progress blue: {blueProgress}");
            Logger.Log($"[{nameof(InRoundKOTH)}] [OnHoldTimePassed] It's OVERTIME!");
            return;
        }

        OnExited(this, PossibleNextStates[0]);
    }

    protected override void OnPlayerKilled(NetworkPlayer player)
    {
    }

    protected override void OnTeamPlayersChanged(TeamName team, int playersLeft)
    {
    }

    /// <summary>
    /// The overtime flags are cleared before the base transition, so the next round starts without
    /// them.
    /// </summary>
    protected override void OnExited(State curState, State nextState)
    {
        _overtimeBlueHappened = false;
        _overtimeRedHappened = false;

        base.OnExited(curState, nextState);
    }
}
