/*
 * Kill-confirmed round end. The team with more Tags wins the round. The game ends once either
 * team's WinningPoints reach PointsToWin, and the next state is chosen the same way as in the base
 * routine.
 */
using System.Collections;
using UnityEngine;

[CreateAssetMenu(fileName = "NewState", menuName = "SO/Game Mode/States/EndOfRoundKillConfirmed", order = 51)]
public class EndOfRoundKillConfirmed : EndOfRound
{
    private const string _logStart = "[EndOfRoundKillConfirmed]";

    protected override void CalculateRoundWinner()
    {
        int playersKilledEnemyA = GameMode.TeamA.Tags;
        int playersKilledEnemyB = GameMode.TeamB.Tags;

        Logger.Log(_logStart + $" Team A tokens: {playersKilledEnemyA}; Team B tokens: {playersKilledEnemyB}");

        // A tie in Tags awards no round. For example, 4 vs 2 gives the round to team A and 2 vs 4
        // to team B.
        if (playersKilledEnemyA == playersKilledEnemyB)
            return;

        Team winningTeam = playersKilledEnemyA > playersKilledEnemyB ? GameMode.TeamA : GameMode.TeamB;

        winningTeam.WinRound();
    }

    protected override IEnumerator EndOfRoundRoutine()
    {
        yield return Utils.WaitForSeconds(GameMode.ModeInfo.TimeForRoundEnd);

        // Unlike the base class, neither the last round nor the points gap ends the game here.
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
