/*
 * Waits for every registered player to report the mode level as loaded, kicking those still not
 * loaded after the ten-second timeout. It then raises AllLoaded and starts a timed routine that
 * places both teams at their start areas before moving to the first possible next state. Team
 * initialisation is requested on entry. The per-frame check runs only while the waiting flag is
 * set.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Events;

[CreateAssetMenu(fileName = "NewState", menuName = "SO/Game Mode/States/ModeLevelLoaded", order = 51)]
public class ModeLevelLoaded : State
{
    public UnityAction AllLoaded;

    private const float _kickWaitTime = 10f;
    private bool _waiting;
    private Team _teamA;
    private Team _teamB;
    private float _passedTime;

    public override void OnEnteredStarted()
    {
        GameMode.TeamDistributor.InitTeams();
        _waiting = true;
    }

    protected override void Update()
    {
        if (!_waiting) return;

        var allLoaded = true;
        // Within the timeout, one unloaded player marks the check incomplete and stops the loop.
        // After the timeout, each unloaded player is kicked instead and the loop goes on, so that
        // frame counts as all loaded.
        for (int i = 0; i < PlayersRegistry.Players.Count; i++)
        {
            var player = (Player)PlayersRegistry.Players[i];

            if (player == null) continue;

            bool loadStatus = player.Network.NetworkModeLevelLoaded;
            if (!loadStatus)
            {
                if (_passedTime >= _kickWaitTime)
                {
                    player.Network.Kick(KickSource.LoadingTimeout);
                }
                else
                {
                    allLoaded = false;
                    break;
                }
            }
        }

        if (allLoaded)
        {
            AllLoaded?.Invoke();
            _passedTime = 0;
            _waiting = false;
            // Players ready, prepare everything for the game
            PrepareTeams();
            return;
        }

        // Time accumulates only on frames where loading is incomplete. It is reset once everyone
        // has loaded, and again on exit.
        _passedTime += Time.deltaTime;
    }

    private void PrepareTeams()
    {
        Logger.Log("In PrepareTeams ModeLevelLoaded");
        Utils.StartRoutine(InitialTeamsSetupRoutine());
    }

    /// <summary>
    /// Teams find their points, are frozen and moved to start, then get markers and pods (team A,
    /// then team B one second later), and are finally unfrozen with blink on. The waits total 0.25
    /// + 2 + 1 + 1 + 0.25 = 4.5 seconds before the exit.
    /// </summary>
    private IEnumerator InitialTeamsSetupRoutine()
    {
        _teamA = TeamsRegistry.TeamA;
        _teamB = TeamsRegistry.TeamB;

        _teamA.FindPointsForAll();
        _teamB.FindPointsForAll();
        
        yield return Utils.WaitForSeconds(0.25f);
        
        _teamA.ChangeTeamFreezeState(true);
        _teamB.ChangeTeamFreezeState(true);

        _teamA.MoveAllPlayersToStart();
        _teamB.MoveAllPlayersToStart();

        yield return Utils.WaitForSeconds(2f);
        
        _teamA.SpawnPlayersMarkers();
        _teamA.SpawnPlayersPods();
        
        yield return Utils.WaitForSeconds(1f);
        _teamB.SpawnPlayersMarkers();
        _teamB.SpawnPlayersPods();

        yield return Utils.WaitForSeconds(1f);
        
        _teamA.ChangeTeamFreezeState(false);
        _teamB.ChangeTeamFreezeState(false);

        _teamA.UpdatePlayersBlink(true);
        _teamB.UpdatePlayersBlink(true);
        
        yield return Utils.WaitForSeconds(0.25f);

        OnExited(this, PossibleNextStates[0]);
    }
    
    protected override void OnExited(State curState, State nextState)
    {
        // The server's transition state is updated before the timers and the waiting flag are
        // cleared and the base transition runs.
        GameMode.Server.UpdateInTransitionState(false, true);
        _passedTime = 0;
        _waiting = false;
        base.OnExited(curState, nextState);
    }
}
