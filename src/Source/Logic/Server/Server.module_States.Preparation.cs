using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

[CreateAssetMenu(fileName = "NewState", menuName = "SO/Game Mode/States/Preparation", order = 51)]
public class Preparation : State
{
    private const string _logStart = "[Preparation]";

    public event UnityAction PlayersTeleported;

    /// <summary>
    /// Plain timer that checks if it passed some time
    /// </summary>
    private float _timer;

    /// <summary>
    /// Should we tick the timer every frame?
    /// </summary>
    protected bool TimerTicks;

    /// <summary>
    /// Time in seconds for the preparation stage
    /// </summary>
    protected float TimeForPreparation;

    public override void OnEnteredStarted()
    {
        StartPreparation();
    }

    /// <summary>
    /// The preparation timer starts only after PrepareTeamsRoutine finishes, not on entry.
    /// </summary>
    protected virtual void StartPreparation()
    {
        TimeForPreparation = GameMode.ModeInfo.TimeForPreparation;
        Utils.StartRoutine(PrepareTeamsRoutine());
    }

    /// <summary>
    /// Check if Preparation time has passed and start the new round
    /// </summary>
    protected override void Update()
    {
        base.Update();

        if (!TimerTicks) return;

        _timer += Time.deltaTime;

        // Timers are reset before the start attempt, so this fires once per preparation.
        if (_timer >= TimeForPreparation)
        {
            ResetTimers();
            StartNewRound();
        }
    }

    private void ResetTimers()
    {
        TimerTicks = false;
        _timer = 0;
    }

    private IEnumerator PrepareTeamsRoutine()
    {
        Logger.Log($"{_logStart} [PrepareTeamsRoutine] Started!");

        // Players without a team who are ready after a mid-game join are placed in the smaller
        // team before preparation.
        for (int i = 0; i < PlayersRegistry.Players.Count; i++)
        {
            Player p = (Player)PlayersRegistry.Players[i];

            if (p == null) continue;

            if (!p.InTeam && p.Network.ReadyAfterMidGameJoin)
                GameMode.TeamDistributor.FindTeamFor(p);
        }

        GameMode.TeamA.StartPreparation();
        GameMode.TeamB.StartPreparation();

        bool allPrepared = false;

        // totalWait holds the total time waited for the clients to prepare
        float totalWait = 0;

        // Polls every 0.25 s for up to 6 s. The limit is checked before waiting, so totalWait
        // never passes 6. Teleport and the timer start even if some clients never became ready.
        while (!allPrepared)
        {
            // Leave the loop if all clients have not completed the preparation after 6 seconds
            if (totalWait >= 6) break;

            totalWait += 0.25f;
            yield return Utils.WaitForSeconds(0.25f);

            if (GameMode.TeamA.AllReadyForRound() && GameMode.TeamB.AllReadyForRound())
                allPrepared = true;
        }

        PlayersTeleported?.Invoke();

        TimerTicks = true;

        Logger.Log($"{_logStart} [PrepareTeamsRoutine] Finished! Total wait: {totalWait}s.");
    }

    private void PrepareTeamsForNewRound()
    {
        GameMode.TeamA.PrepareForNewRound();
        GameMode.TeamB.PrepareForNewRound();
    }

    /// <summary>
    /// Entry point for a new round start
    /// </summary>
    private void StartNewRound()
    {
        Logger.Log($"[{nameof(Preparation)}] Time for preparation has passed!");

        // A round starts only when both teams have players.
        if (GameMode.TeamA.IsNotEmpty && GameMode.TeamB.IsNotEmpty)
        {
            TimerTicks = false;
            FinishPreparation();
        }
    }

    /// <summary>
    /// Teams are reset for the new round before the transition.
    /// </summary>
    protected virtual void FinishPreparation()
    {
        PrepareTeamsForNewRound();
        OnExited(this, PossibleNextStates[0]);
    }

    /// <summary>
    /// Timers are cleared on every exit, so re-entering counts from zero.
    /// </summary>
    protected override void OnExited(State curState, State nextState)
    {
        ResetTimers();
        base.OnExited(curState, nextState);
    }
}
