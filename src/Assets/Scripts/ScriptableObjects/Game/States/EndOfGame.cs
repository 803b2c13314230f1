/*
 * End-of-game state. If mid-game joining is enabled, it turns joining off and pushes the room
 * options. It then starts the end routine and marks itself inactive straight away. The routine
 * moves dead players to the start, revives everyone, waits 1.5 seconds and unfreezes both teams.
 */
using System.Collections;
using UnityEngine;

[CreateAssetMenu(fileName = "NewState", menuName = "SO/Game Mode/States/EndOfGame", order = 51)]
public class EndOfGame : State
{
    public override void OnEnteredStarted()
    {
        if (GameMode.ModeInfo.MidGameJoin)
        {
            GameMode.Server.UpdateMidGameJoinState(false);
            GameMode.Server.PushRoomOptions();
        }

        Utils.StartRoutine(EndRoutine());
        
        Logger.Log("[EndOfGame] Game finished!");

        Active = false;
    }

    protected virtual IEnumerator EndRoutine()
    {
        GameMode.TeamA.MoveDeadPlayersToStart(1f);
        GameMode.TeamB.MoveDeadPlayersToStart(1f);
        GameMode.TeamA.ReviveAllPlayers(true);
        GameMode.TeamB.ReviveAllPlayers(true);

        yield return Utils.WaitForSeconds(1.5f);

        GameMode.TeamA.ChangeTeamFreezeState(false);
        GameMode.TeamB.ChangeTeamFreezeState(false);
    }
}
