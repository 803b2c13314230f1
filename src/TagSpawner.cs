/*
 * Spawns a networked PlayerTag wherever a player dies, but only in KillConfirmed mode; in any
 * other mode the component removes itself. It hooks the mode's TeamsInited event and, once the
 * teams exist, both teams' kill events.
 */
using UnityEngine;

public class TagSpawner : MonoBehaviour
{
    [SerializeField] private PlayerTag _tagsTemplate;
    
    private const string _logStart = "[TagSpawner]";
    
    private GameMode _mode;

    public void Init(GameMode mode)
    {
        if (mode.ModeName != GameMode.Modes.KillConfirmed)
        {
            Destroy(this);

            return;
        }

        _mode = mode;
        
        _mode.TeamsInited += OnTeamsInited;
    }

    private void OnTeamsInited()
    {
        _mode.TeamA.TeamPlayerKilled += OnPlayerKilled;
        _mode.TeamB.TeamPlayerKilled += OnPlayerKilled;;
    }

    private void OnDestroy()
    {
        if (_mode != null)
        {
            _mode.TeamsInited -= OnTeamsInited;
            // The teams may be null if TeamsInited never fired, hence the checks.
            if (_mode.TeamA != null) _mode.TeamA.TeamPlayerKilled -= OnPlayerKilled;
            if (_mode.TeamB != null) _mode.TeamB.TeamPlayerKilled -= OnPlayerKilled;
        }
    }

    private void OnPlayerKilled(NetworkPlayer player)
    {
        Logger.Log($"{_logStart} Player {player.OwnerClientId} was killed");
        
        // The victim's team chooses the tag's team: Red maps to TeamA, every other team to TeamB.
        var team = player.TeamName == TeamName.Red ? _mode.TeamA : _mode.TeamB;
        
        Spawn((player.transform.position), team);
    }

    private void Spawn(Vector3 pos, Team team)
    {
        Logger.Log($"{_logStart} Spawning new token at: {pos}; Team: {team.Name}");
        
        PlayerTag newTag = Instantiate(_tagsTemplate, pos, Quaternion.identity);
        
        newTag.transform.position = pos;
        
        // InitServer runs before Spawn so the team is already set when clients request it after
        // spawning.
        newTag.InitServer(team.Name, _mode.TeamA, _mode.TeamB);
        newTag.NetworkObject.Spawn();
    }

    public void ResetTags()
    {
        if (!Utils.IsServer)  return;
        
        _mode.TeamA.ResetTags();
        _mode.TeamB.ResetTags();
    }
}
