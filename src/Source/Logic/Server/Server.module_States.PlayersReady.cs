/*
 * On entry it hands ProceedToRound and the mode's players-ready time to Utils.WaitAndPerform.
 * ProceedToRound moves to the first possible next state, and the state does no per-frame work.
 */
using UnityEngine;
using UnityEngine.Events;

[CreateAssetMenu(fileName = "NewState", menuName = "SO/Game Mode/States/PlayersReady", order = 51)]
public class PlayersReady : State
{
    public override void OnEnteredStarted()
    {
        Utils.WaitAndPerform(GameMode.ModeInfo.TimeForPlayersReady, ProceedToRound, false);
    }

    private void ProceedToRound()
    {
        OnExited(this, PossibleNextStates[0]);
    }

    protected override void OnExited(State curState, State nextState)
    {
        base.OnExited(curState, nextState);
    }
}
