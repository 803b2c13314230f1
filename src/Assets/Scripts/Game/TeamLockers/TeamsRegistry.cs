/*
 * Static holder for the two teams, keyed by name: Red goes into TeamA and Blue into TeamB.
 * Register refuses to replace an occupied slot and Unregister refuses to clear an empty one; both
 * log an error instead. Slots are chosen by the team's name only, so Unregister clears the slot
 * even if a different Team instance with that name was registered.
 */
using UnityEngine;

public static class TeamsRegistry
{
    private static Team _teamA;
    private static Team _teamB;
    private const string _debugStart = "[TeamsRegistry] ";

    public static Team TeamA => _teamA;
    public static Team TeamB => _teamB;

    public static void Register(Team team)
    {
        bool isTeamA = team.Name == TeamName.Red;
        bool isTeamB = team.Name == TeamName.Blue;
        bool containTeamA = _teamA != null;
        bool containTeamB = _teamB != null;

        if ((isTeamA && containTeamA) || (isTeamB && containTeamB))
        {
            Logger.LogError(_debugStart + $"Can't register! Registry already contains team {team.Name}");
            return;
        }

        if (isTeamA)
            _teamA = team;
        else if (isTeamB)
            _teamB = team;

        Logger.Log(_debugStart + $"Team {team.Name} succesfully registered");
    }

    public static void Unregister(Team team)
    {
        bool isTeamA = team.Name == TeamName.Red;
        bool isTeamB = team.Name == TeamName.Blue;
        // Here the flags are true when the slot is empty.
        bool containTeamA = _teamA == null;
        bool containTeamB = _teamB == null;

        if ((isTeamA && containTeamA) || (isTeamB && containTeamB))
        {
            Logger.LogError(_debugStart + $"Can't unregister! Registry doesn't contain team {team.Name}");
            return;
        }

        if (isTeamA)
            _teamA = null;
        else if (isTeamB)
            _teamB = null;

        Logger.Log(_debugStart + $"Team {team.Name} succesfully unregistered");
    }
}
