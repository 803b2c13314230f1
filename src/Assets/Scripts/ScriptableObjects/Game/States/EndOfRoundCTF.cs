/*
 * Awards the round to the team whose flags bank got a flag this round. If both did, team A wins
 * because it is checked first. If neither did, nobody wins.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "NewState", menuName = "SO/Game Mode/States/EndOfRoundCTF", order = 51)]
public class EndOfRoundCTF : EndOfRound
{
    protected override void CalculateRoundWinner()
    {
        bool winToTeamOne = TeamsRegistry.TeamA.StartArea.FlagsBank.AddedThisRound;
        bool winToTeamTwo = TeamsRegistry.TeamB.StartArea.FlagsBank.AddedThisRound;
        
        if (winToTeamOne || winToTeamTwo)
        {
            Team winningTeam = winToTeamOne ? TeamsRegistry.TeamA : TeamsRegistry.TeamB;
            
            winningTeam.WinRound();
        }
    }
}
