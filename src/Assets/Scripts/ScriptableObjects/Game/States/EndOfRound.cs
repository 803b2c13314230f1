/*
 * Base end-of-round state. On entry it defaults the next state to the first listed option and lets
 * subclasses award the round. It then runs a routine that waits TimeForRoundEnd, chooses the next
 * state and prepares both teams.
 */
using System.Collections;
using UnityEngine;

[CreateAssetMenu(fileName = "NewState", menuName = "SO/Game Mode/States/EndOfRound", order = 51)]
public class EndOfRound : State
{
    protected State NextState;

    public override void OnEnteredStarted()
    {
        NextState = PossibleNextStates[0];
        
        CalculateRoundWinner();

        Utils.StartRoutine(EndOfRoundRoutine());
    }

    protected virtual void CalculateRoundWinner()
    {

    }

    protected virtual IEnumerator EndOfRoundRoutine()
    {
        yield return Utils.WaitForSeconds(GameMode.ModeInfo.TimeForRoundEnd);

        // The game ends on the last round or when the point gap reaches PointsAdvantageToWin. For
        // example, 5 vs 2 with an advantage of 3 ends it.
        bool advantageIsBigEnough = Mathf.Abs(
            GameMode.TeamA.WinningPoints - GameMode.TeamB.WinningPoints) >= GameMode.PointsAdvantageToWin;
        bool gameShouldEnd = GameMode.LastRound() || advantageIsBigEnough;
        // Takes the first Preparation state to continue, or the first non-Preparation state to
        // end. If nothing matches, the default set on entry stays.
        foreach (State state in PossibleNextStates)
        {
            bool isPreparationState = state is Preparation;

            bool shouldEnd = gameShouldEnd && !isPreparationState;
            bool nextRound = !gameShouldEnd && isPreparationState;

            if(shouldEnd || nextRound)
            {
                NextState = state;

                break;
            }
        }

        GameMode.TeamA.PrepareForNewRound();
        GameMode.TeamB.PrepareForNewRound();
        
        OnExited(this, NextState);
    }

    protected override void OnExited(State curState, State nextState)
    {
        base.OnExited(curState, nextState);
    }
}
