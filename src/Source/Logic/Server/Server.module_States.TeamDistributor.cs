/*
 * Creates the red and blue teams, binds them to start areas and spreads players across them. It
 * also removes players from their team when a network client disconnects. CreateTeams must run
 * before InitTeams, which needs at least two start areas already registered; both are guarded so
 * repeat calls do nothing. TeamsCreated and TeamsInited fire at the end of each step. FindTeamFor
 * places a later player in the smaller team.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using Object = UnityEngine.Object;
using Unity.Netcode;

public class TeamDistributor : MonoBehaviour
{
    public event UnityAction TeamsCreated;
    public event UnityAction TeamsInited;

    private GameMode _gameMode;
    private Team _teamA;
    private Team _teamB;
    private bool _teamsInited;

    private bool AllTeamsCreated => _teamA != null && _teamB != null;

    private void OnEnable()
    {
        // Disconnect handling is hooked only if a network manager already exists when this
        // component is enabled.
        if (NetworkManager.Singleton != null)
        {
            NetworkManager.Singleton.OnClientDisconnectCallback += OnClientDisconnected;
        }
    }

    private void OnDisable()
    {
        if (NetworkManager.Singleton != null)
        {
            NetworkManager.Singleton.OnClientDisconnectCallback -= OnClientDisconnected;
        }
    }

    public void Init(GameMode gameMode)
    {
        _gameMode = gameMode;
    }

    private void OnClientDisconnected(ulong id)
    {
        // Disconnects are ignored until both teams exist, and for ids not in the connected clients
        // map.
        if (!AllTeamsCreated) return;
        if (!NetworkManager.Singleton.ConnectedClients.ContainsKey(id)) return;

        NetworkObject player = NetworkManager.Singleton.ConnectedClients[id].PlayerObject;
        if (player != null)
        {
            if (player.TryGetComponent(out Player playerComp))
            {
                // A player found in team A is removed there and the method stops; otherwise
                // removal from team B is attempted.
                if (_teamA != null && _teamA.Contains(playerComp))
                {
                    _teamA.Remove(playerComp);
                    return;
                }

                if (_teamB != null)
                {
                    _teamB.Remove(playerComp);
                }
            }
        }
        else
        {
            // Without a player object the leaving player can't be identified, so both teams drop
            // their null players instead.
            _teamA.RemoveNullPlayers();
            _teamB.RemoveNullPlayers();
        }
    }

    public void CreateTeams()
    {
        if (AllTeamsCreated) return;

        var teamAPlayers = new List<Player>();
        var teamBPlayers = new List<Player>();

        _teamA = new Team(TeamName.Red, Color.red, teamAPlayers, _gameMode.ModeInfo);
        _teamB = new Team(TeamName.Blue, Color.blue, teamBPlayers, _gameMode.ModeInfo);

        TeamsCreated?.Invoke();
    }

    public void InitTeams()
    {
        if (!AllTeamsCreated) return;
        if (_teamsInited) return;

        ObjectsRegistry.TryGetObjectsOfType(typeof(StartArea), out IReadOnlyList<MonoBehaviour> areasMonos);
        var startAreas = new List<StartArea>();
        foreach (StartArea area in areasMonos.Cast<StartArea>())
        {
            if (area != null)
                startAreas.Add(area);
        }

        // Fewer than two non-null start areas throws before the teams are initialised or the
        // inited flag is set.
        if (startAreas.Count < 2)
            throw new ArgumentException("Found less than 2 start areas.", nameof(startAreas));

        // The red start area goes to team A and is removed from the list, so team B takes
        // whichever area is then first.
        var startAreaA = startAreas.Find(s => s.Team == TeamName.Red);
        startAreas.Remove(startAreaA);
        var startAreaB = startAreas[0];

        _teamA.Init(startAreaA);
        _teamB.Init(startAreaB);

        //distribute players that are not in a team yet
        int allPlayers = PlayersRegistry.Count;
        // Balancing runs only when the two team counts don't add up to the registry count.
        if (_teamA.Count + _teamB.Count != allPlayers)
        {
            // Each unassigned player goes to team A while its count is at most team B's, so ties
            // favour A. For example, with A at 2 and B at 3, the next two players both go to A
            // (reaching 3 and 3, then 4 and 3).
            bool teamA = _teamA.Count <= _teamB.Count;
            foreach (Player p in PlayersRegistry.Players)
            {
                if (p.InTeam) continue;

                if (teamA)
                    _teamA.Add(p);
                else
                    _teamB.Add(p);

                teamA = _teamA.Count <= _teamB.Count;
            }
        }

        _teamsInited = true;
        TeamsInited?.Invoke();
    }

    public Team FindTeamFor(Player player)
    {
        // Here ties go to team B: with 3 and 3 the player joins B.
        Team teamToAssign = _teamA.Count < _teamB.Count ? _teamA : _teamB;
        teamToAssign.Add(player);

        return teamToAssign;
    }
}
