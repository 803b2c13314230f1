/*
 * Adds a between-rounds reset to the base mode. When a round ends and it is not the last, both
 * teams wait a short time, revive their local players and teleport everyone to rest positions. The
 * teams then raise a revive-and-teleport event for each player. This class answers only rest
 * teleports, reviving the player's non-local side, spawning pods and switching the plug state on.
 */
using UnityEngine;

public class GameModeRanked : GameMode
{
    /// <summary>
    /// Seconds between entering EndOfRound and the rest teleport.
    /// </summary>
    private const float _tpDelay = 2f;
    
    protected override void SubscribeForTeamEvents()
    {
        TeamA.TeamPlayerReviveAndTPHappened += OnReviveAndTPHappened;
        TeamB.TeamPlayerReviveAndTPHappened += OnReviveAndTPHappened;
        base.SubscribeForTeamEvents();
    }

    protected override void OnDestroy()
    {
        // Null checks let destruction run when the teams were never assigned.
        if(TeamA != null) TeamA.TeamPlayerReviveAndTPHappened -= OnReviveAndTPHappened;
        if(TeamB != null) TeamB.TeamPlayerReviveAndTPHappened -= OnReviveAndTPHappened;
        
        base.OnDestroy();
    }

    protected override void ModeStateChanged(State from, State to)
    {
        // LastRound is read at the moment of the change, so a subclass whose LastRound depends on
        // a clock must settle it before calling this.
        if (to is EndOfRound && !LastRound())
        {
            Utils.WaitAndPerform(_tpDelay, () =>
            {
                TeamA.ReviveLocalAndTPAll(TPType.Rest);
                TeamB.ReviveLocalAndTPAll(TPType.Rest);
            });
        }
        
        base.ModeStateChanged(from, to);
    }

    private void OnReviveAndTPHappened(NetworkPlayer player, TPType tpType)
    {
        // Start teleports and other types are left to other handlers.
        if (tpType != TPType.Rest) return; 
        
        Logger.Log($"[{nameof(GameModeRanked)}] Player {player.OwnerClientId} [{nameof(OnReviveAndTPHappened)}]");
        
        player.ReviveNonLocal(player.OwnerClientId, true, false);
        player.SpawnPods();
        player.ChangePlugState(true);
    }
}
