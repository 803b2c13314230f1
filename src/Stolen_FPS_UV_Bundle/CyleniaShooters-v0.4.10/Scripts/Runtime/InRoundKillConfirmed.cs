/*
 * Replaces the end-on-death rule with a tag goal. The round ends once either team's tag count
 * reaches the goal set on the kill-confirmed game mode. Tag handlers are added when entry finishes
 * and removed together with the base handlers.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "NewState", menuName = "SO/Game Mode/States/InRoundKillConfirmed", order = 51)]
public class InRoundKillConfirmed : InRound
{
    private GameModeKillConfirmed _kc;
    
    public override void OnEnteredFinished()
    {
        // The cast throws if this state is used with any other game mode.
        _kc = (GameModeKillConfirmed)GameMode;
            
        GameMode.TeamA.TeamTagsChanged += OnTeamTagsChanged;
        GameMode.TeamB.TeamTagsChanged += OnTeamTagsChanged;
    }

    protected override void UnsubscribeFromEvents()
    {
        if (GameMode != null)
        {
            if (GameMode.TeamA != null)
                GameMode.TeamA.TeamTagsChanged -= OnTeamTagsChanged;
            if (GameMode.TeamB != null)
                GameMode.TeamB.TeamTagsChanged -= OnTeamTagsChanged;
        }

        base.UnsubscribeFromEvents();
    }

    protected override void EndRoundIfNobodyAlive()
    {
        //Do not end state if player die, he can be revived
    }
    
    private void OnTeamTagsChanged(Team team, int count)
    {
        // Example: with 50 tags to win, a change to 50 ends the round and 49 does not.
        if (count >= _kc.TagsToWin)
        {
            Logger.Log($"[{nameof(InRoundKillConfirmed)}] Team {team.Name} tags reached {count}!");
            // The second removal inside OnExited does nothing, since removing an absent handler
            // has no effect.
            UnsubscribeFromEvents();
            OnExited(this, PossibleNextStates[0]);
        }
    }
}
