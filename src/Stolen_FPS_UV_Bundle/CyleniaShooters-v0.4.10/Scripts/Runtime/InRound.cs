/*
 * Runs the playing phase of a round as a state asset. On entry it reads the round length and the
 * endless flag, starts the timer and subscribes to kills, roster changes and concede votes. The
 * round leaves through the first possible next state in three cases: time runs out, nobody on
 * either team is alive (applied as a draw), or a team concedes (the other team wins the round).
 * Leaving resets the timer and removes every subscription before the base exit, and subclasses
 * hook in through the virtual handlers.
 */
using MasterServerToolkit.MasterServer;
using UnityEngine;

[CreateAssetMenu(fileName = "NewState", menuName = "SO/Game Mode/States/InRound", order = 51)]
public class InRound : State
{
    private const string _logStart = "[InRound]";
    
    /// <summary>
    /// Cleared by ResetTimer so Update stops counting after an exit, until the next entry sets it
    /// again.
    /// </summary>
    private bool _timerTicks;
    
    private float _passedTime;
    private float _timeForRound;
    private bool _endlessRound;

    public override void OnEnteredStarted()
    {
        _timeForRound = GameMode.ModeInfo.TimeForRound;
        _endlessRound = GameMode.ModeInfo.EndlessRounds;
        
        _timerTicks = true;
        SubscribeForEvents();

        Logger.Log($"{_logStart} Time for round: {_timeForRound}");
    }

    private void SubscribeForEvents()
    {
        // Removing first keeps a re-entered state from having each handler attached twice.
        UnsubscribeFromEvents();
        foreach (Player player in PlayersRegistry.Players)
        {
            if (player != null)
                player.Network.Killed += OnPlayerKilled;
        }
        
        GameMode.TeamA.TeamPlayersChanged += OnTeamPlayersChanged;
        GameMode.TeamB.TeamPlayersChanged += OnTeamPlayersChanged;
        
        GameMode.ClientServerInteractor.ConcedeVoting.TeamConceded += OnTeamConceded;
    }

    protected virtual void UnsubscribeFromEvents()
    {
        foreach (Player player in PlayersRegistry.Players)
        {
            if(player != null)
                player.Network.Killed -= OnPlayerKilled;
        }
        
        // Guards let cleanup run when the game mode or its parts are already gone.
        if (GameMode != null)
        {
            if(GameMode.TeamA != null)
                GameMode.TeamA.TeamPlayersChanged -= OnTeamPlayersChanged;
            
            if(GameMode.TeamB != null)
                GameMode.TeamB.TeamPlayersChanged -= OnTeamPlayersChanged;

            if (GameMode.ClientServerInteractor != null)
            {
                GameMode.ClientServerInteractor.ConcedeVoting.TeamConceded -= OnTeamConceded;
            }
        }
    }

    protected override void Update()
    {
        // Endless rounds never end on time, only through the event handlers.
        if (_endlessRound)
            return;
        
        if (!_timerTicks)
            return;
        
        // Example: with 60 seconds per round, the check is strict and runs before the add, so the
        // exit comes on the first frame after the count passes 60.
        if (_passedTime > _timeForRound)
        {
            Logger.Log("[InRound] Time for round has passed!");
            
            ResetTimer();
            OnExited(this, PossibleNextStates[0]);
        }

        _passedTime += Time.fixedDeltaTime;
    }

    private void ResetTimer()
    {
        _timerTicks = false;
        _passedTime = 0;
    }

    protected virtual void OnPlayerKilled(NetworkPlayer player)
    {
        // Events arriving while another state is current are ignored.
        if (GameMode.State != this) return;
        
        EndRoundIfNobodyAlive();
    }
    
    protected virtual void OnTeamPlayersChanged(TeamName team, int playersLeft)
    {
        if (GameMode.State != this) return;
        
        EndRoundIfNobodyAlive();
    }
    
    protected virtual void EndRoundIfNobodyAlive()
    {
        // Both teams must be empty; a one-sided wipe keeps the round going here.
        if (!GameMode.TeamA.IsSomebodyAlive() && !GameMode.TeamB.IsSomebodyAlive())
        {
            Logger.Log($"[InRound] All players are dead! Exiting the state.");
            GameMode.ApplyDraw();
            OnExited(this, PossibleNextStates[0]);
        }
    }

    private void OnTeamConceded(Team team)
    {
        Logger.Log($"{_logStart} Team {team.Name} conceded! Adding point to other team.");

        // Any team other than TeamA gives the round to TeamA.
        if (team == GameMode.TeamA)
            GameMode.TeamB.WinRound();
        else
            GameMode.TeamA.WinRound();

        OnExited(this, PossibleNextStates[0]);
    }
    
    protected override void OnExited(State curState, State nextState)
    {
        // Timer and handlers are cleared before the base exit, so no late event can trigger
        // another exit during the switch.
        ResetTimer();
        UnsubscribeFromEvents();
        
        base.OnExited(curState, nextState);
    }
}
