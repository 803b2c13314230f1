/*
 * Elimination round scoring. A team wins the round when it has somebody alive and the other team
 * has nobody.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "NewState", menuName = "SO/Game Mode/States/EndOfRoundELM", order = 51)]
public class EndOfRoundELM : EndOfRound
{
    private const string _logStart = "[EndOfRoundELM]";
    
    protected override void CalculateRoundWinner()
    {
        bool teamOneIsEliminated = GameMode.TeamA.IsSomebodyAlive();
        bool teamTwoIsEliminated = GameMode.TeamB.IsSomebodyAlive();

        // If both teams still have somebody alive, an error is logged and no round is awarded. If
        // neither team has anyone alive, no round is awarded either.
        if (teamOneIsEliminated && teamTwoIsEliminated)
        {
            Logger.LogError(_logStart + $" Round ended but none of the teams is eliminated!");
            return;
        }

        bool winToA = teamOneIsEliminated && !teamTwoIsEliminated;
        bool winToB = !teamOneIsEliminated && teamTwoIsEliminated;
        
        if (winToA || winToB)
        {
            Team winningTeam = winToA ? TeamsRegistry.TeamA : TeamsRegistry.TeamB;
            
            winningTeam.WinRound();
        }
    }
}
