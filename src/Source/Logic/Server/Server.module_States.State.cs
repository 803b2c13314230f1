/*
 * Base for the game mode's state assets. Init binds the owning game mode, and OnEntered runs the
 * started and finished hooks in that order before marking the state active. UpdateState forwards
 * to Update only while the state is active. OnExited clears the active flag and requests the
 * transition only if the game mode's current state is still the exiting one, so an exit from a
 * state that is no longer current only deactivates it.
 */
using System.Collections.Generic;
using UnityEngine;

public abstract class State : ScriptableObject
{
    [SerializeField] protected List<State> PossibleNextStates = new List<State>();

    protected bool Active;

    protected GameMode GameMode { get; private set; }

    public void Init(GameMode gameMode)
    {
        GameMode = gameMode;
        Logger.Log($"[{name}] State is initialized!");
    }

    public void OnEntered()
    {
        OnEnteredStarted();
        OnEnteredFinished();
        Active = true;
    }

    public virtual void OnEnteredStarted()
    {
        
    }
    
    public virtual void OnEnteredFinished()
    {
        
    }

    public void UpdateState()
    {
        if (!Active) return;
        Update();
    }

    protected virtual void Update()
    {

    }

    protected virtual void OnExited(State curState, State nextState)
    {
        Active = false;
        if (GameMode.State != curState) return;

        MakeTransition(curState, nextState);
    }

    private void MakeTransition(State curState, State nextState)
    {
        GameMode.MakeTransitionTo(curState, nextState);
    }
}
