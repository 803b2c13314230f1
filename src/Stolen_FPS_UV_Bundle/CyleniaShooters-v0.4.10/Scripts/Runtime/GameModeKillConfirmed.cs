/*
 * Runs a respawning mode in which each kill on either team starts a coroutine. The coroutine waits
 * the revive delay and then revives the player at the team start. The resulting start-type
 * teleport event is answered by reviving the non-local side, spawning pods, switching the plug off
 * and making the player immortal. The round state reads the tag goal, and the revive delay is
 * copied into the player mode info.
 */
using System.Collections;
using UnityEngine;

public class GameModeKillConfirmed : GameMode
{
    [SerializeField, Space] private float _reviveDelay;
    /// <summary>
    /// Tag count a team must reach, read by InRoundKillConfirmed through TagsToWin.
    /// </summary>
    [SerializeField] private int _tagsToWin = 50;

    public int TagsToWin => _tagsToWin;
    
    protected override void SubscribeForTeamEvents()
    {
        TeamA.TeamPlayerKilled += OnPlayerKilled;
        TeamB.TeamPlayerKilled += OnPlayerKilled;

        TeamA.TeamPlayerReviveAndTPHappened += OnReviveAndTPHappened;
        TeamB.TeamPlayerReviveAndTPHappened += OnReviveAndTPHappened;
        base.SubscribeForTeamEvents();
    }

    protected override void OnDestroy()
    {
        TeamA.TeamPlayerKilled -= OnPlayerKilled;
        TeamB.TeamPlayerKilled -= OnPlayerKilled;
        
        TeamA.TeamPlayerReviveAndTPHappened -= OnReviveAndTPHappened;
        TeamB.TeamPlayerReviveAndTPHappened -= OnReviveAndTPHappened;
        
        base.OnDestroy();
    }
    
    private void OnPlayerKilled(NetworkPlayer player)
    {
        // Each kill gets its own coroutine, so two kills of the same player start two delayed
        // revives.
        StartCoroutine(ReviveRoutine(player));
    }

    private IEnumerator ReviveRoutine(NetworkPlayer player)
    {
        Logger.Log("[GameMode] in ReviveRoutine");
        yield return Utils.WaitForSeconds(_reviveDelay);
        
        // Red players go to TeamA, and any other team name goes to TeamB.
        var team = player.TeamName == TeamName.Red ? TeamA : TeamB;
        team.ReviveLocalAndTP(player.Data.Player, TPType.Start);
    }

    private void OnReviveAndTPHappened(NetworkPlayer player, TPType tpType)
    {
        // Rest teleports are ignored here.
        if (tpType != TPType.Start) return;
        
        player.ReviveNonLocal(player.OwnerClientId, true, false);
        player.SpawnPods();
        player.ChangePlugState(false);
        player.BecomeImmortal();
    }

    protected override void UpdatePlayerModeInfo(Player player)
    {
        // Set before the base call so the base update sees the current delay.
        PlayerModeInfo.ReviveDelay = _reviveDelay;

        base.UpdatePlayerModeInfo(player);
    }
}
