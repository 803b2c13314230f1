/*
 * Round scoring by opposing base buttons. A press in team B's start area wins for team A, and the
 * reverse. If both were pressed team A wins, and with no press nobody does.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "NewState", menuName = "SO/Game Mode/States/EndOfRoundMIVOBEX", order = 51)]
public class EndOfRoundMIVOBEX : EndOfRound
{
    protected override void CalculateRoundWinner()
    {
        bool winToTeamOne = TeamsRegistry.TeamB.StartArea.TeamButton.PressedThisRound;
        bool winToTeamTwo = TeamsRegistry.TeamA.StartArea.TeamButton.PressedThisRound;
        
        if (winToTeamOne || winToTeamTwo)
        {
            Team winningTeam = winToTeamOne ? TeamsRegistry.TeamA : TeamsRegistry.TeamB;
            
            winningTeam.WinRound();
        }
    }
}
