/*
 * End-of-game variant that skips moving dead players to the start. It only revives both teams,
 * waits 1.5 seconds, then unfreezes them.
 */
using System.Collections;
using UnityEngine;

[CreateAssetMenu(fileName = "NewState", menuName = "SO/Game Mode/States/EndOfGameKOTH", order = 51)]
public class EndOfGameKOTH : EndOfGame
{
    protected override IEnumerator EndRoutine()
    {
        GameMode.TeamA.ReviveAllPlayers(true);
        GameMode.TeamB.ReviveAllPlayers(true);

        yield return Utils.WaitForSeconds(1.5f);

        GameMode.TeamA.ChangeTeamFreezeState(false);
        GameMode.TeamB.ChangeTeamFreezeState(false);
    }
}
