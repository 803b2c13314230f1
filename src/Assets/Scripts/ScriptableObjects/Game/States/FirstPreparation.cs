/*
 * First preparation phase. It uses TimeForFirstPreparation with the timer ticking. On exit, if
 * mid-game joining is enabled, it turns joining on and pushes the room options before the base
 * exit runs.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "NewState", menuName = "SO/Game Mode/States/FirstPreparation", order = 51)]
public class FirstPreparation : Preparation
{
    protected override void StartPreparation()
    {
        TimeForPreparation = GameMode.ModeInfo.TimeForFirstPreparation;
        TimerTicks = true;
    }

    protected override void OnExited(State curState, State nextState)
    {
        if (GameMode.ModeInfo.MidGameJoin)
        {
            GameMode.Server.UpdateMidGameJoinState(true);
            GameMode.Server.PushRoomOptions();
        }
        
        base.OnExited(curState, nextState);
    }
}
