/*
 * Pass-through state that leaves for its first possible next state as soon as it is entered, so it
 * needs at least one next state configured.
 */
using UnityEngine;
using UnityEngine.Events;

[CreateAssetMenu(fileName = "NewState", menuName = "SO/Game Mode/States/None", order = 51)]
public class None : State
{
    public override void OnEnteredFinished()
    {
        OnExited(this, PossibleNextStates[0]);
    }

    protected override void OnExited(State curState, State nextState)
    {
        base.OnExited(curState, nextState);
    }
}
