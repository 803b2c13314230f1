/*
 * King-of-the-hill round end. Both teams get WinRound every round. The game ends once either
 * team's WinningPoints reach PointsToWin, in place of the base rule of round count or advantage.
 */
using System.Collections;
using UnityEngine;

[CreateAssetMenu(fileName = "NewState", menuName = "SO/Game Mode/States/EndOfRoundKOTH", order = 51)]
public class EndOfRoundKOTH : EndOfRound
{
    protected override void CalculateRoundWinner()
    {
        GameMode.TeamA.WinRound();
        GameMode.TeamB.WinRound();
    }

    protected override IEnumerator EndOfRoundRoutine()
    {
        yield return Utils.WaitForSeconds(GameMode.ModeInfo.TimeForRoundEnd);

        // For example, with PointsToWin 10, a score of 10 vs 7 ends the game, while 9 vs 9 goes on
        // to the next Preparation state.
        bool gameShouldEnd = Mathf.Max(GameMode.TeamA.WinningPoints, GameMode.TeamB.WinningPoints) >= GameMode.PointsToWin;
        foreach (State state in PossibleNextStates)
        {
            bool isPreparationState = state is Preparation;

            bool shouldEnd = gameShouldEnd && !isPreparationState;
            bool nextRound = !gameShouldEnd && isPreparationState;

            if (shouldEnd || nextRound)
            {
                NextState = state;

                break;
            }
        }

        GameMode.TeamA.PrepareForNewRound();
        GameMode.TeamB.PrepareForNewRound();

        OnExited(this, NextState);
    }
}
