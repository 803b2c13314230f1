/*
 * Room-full state. It waits until the scene named by the room's 'roomLevel' option is active, then
 * exits to the first listed next state.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "NewState", menuName = "SO/Game Mode/States/CommonRoomFull", order = 51)]
public class CommonRoomFull : State
{
    public override void OnEnteredStarted()
    {
        Utils.WaitUntilSceneIsActive(GameMode.RoomOptions.CustomOptions.AsString("roomLevel", ""), () =>
        {
            OnExited(this, PossibleNextStates[0]);
        });
    }

    protected override void OnExited(State curState, State nextState)
    {
        base.OnExited(curState, nextState);
    }
}
