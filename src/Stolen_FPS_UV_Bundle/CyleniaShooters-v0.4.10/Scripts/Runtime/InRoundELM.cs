/*
 * Ends the round once either team has nobody alive, not only when both do. Each handler first runs
 * the base check, which turns a double elimination into a draw. Only if the state is still active
 * does it test for a one-sided elimination.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "NewState", menuName = "SO/Game Mode/States/InRoundELM", order = 51)]
public class InRoundELM : InRound
{
    private const string _logStart = "[InRoundELM]";
    
    protected override void OnPlayerKilled(NetworkPlayer player)
    {
        base.OnPlayerKilled(player);
        if (!Active) return;
        
        EndRoundIfAnyTeamEliminated();
    }
    
    protected override void OnTeamPlayersChanged(TeamName team, int playersLeft)
    {
        base.OnTeamPlayersChanged(team, playersLeft);
        if (!Active) return;
        
        EndRoundIfAnyTeamEliminated();
    }
    
    protected void EndRoundIfAnyTeamEliminated()
    {
        // Unlike the base test, this exit applies no draw.
        if (!GameMode.TeamA.IsSomebodyAlive() || !GameMode.TeamB.IsSomebodyAlive())
        {
            Logger.Log($"[InRoundELM] All players in one of the teams are dead! Exiting the state.");
            OnExited(this, PossibleNextStates[0]);
        }
    }
}
