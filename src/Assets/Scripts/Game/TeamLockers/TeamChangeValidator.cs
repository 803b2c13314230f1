/*
 * Keeps team sizes balanced and controls the two team changer gates. On the server, Awake waits
 * for Game.GameModeCreated and then TeamsCreated, caches both teams, and listens to their player
 * added and removed events and to changes in the connected player count. When a team reaches the
 * limit from MaxPlayers, its changer is closed; when it drops below the limit, the changer is
 * reopened. Each of these changes is also sent out through ClientServerInteractor. On clients,
 * InitInteractor subscribes to the interactor's open and close events and mirrors them onto the
 * local changers. InitInteractor must run on the server before player events arrive, because those
 * handlers call _interactor.
 */
using System.Collections.Generic;
using UnityEngine;

public class TeamChangeValidator : MonoBehaviour
{
    [SerializeField] private TeamChanger _redChanger;
    [SerializeField] private TeamChanger _blueChanger;
    private const string _logStart = "[TeamChangeValidator]";

    private Team _teamA;
    private Team _teamB;
    private Game _game;
    private ClientServerInteractor _interactor;

    #region ServerLogic
    /// <summary>
    /// True only after the game mode and team A exist; team B is not checked.
    /// </summary>
    private bool Initialized => _game != null && _game.GameMode != null && _game.GameMode.TeamA != null;

    /// <summary>
    /// Half the connected players, rounded half up: 5 connected gives 2.5, then floor(3.0) = 3,
    /// while 4 connected gives floor(2.5) = 2. It is recomputed and logged on every read.
    /// </summary>
    private int MaxPlayers
    {
        get
        {
            float activePlayers = ((1f * _game.GameMode.ConnectedPlayers)/2f);
            int maxPlayers = Mathf.FloorToInt(activePlayers + 0.5f);
            Logger.Log($"{_logStart} Connected players / 2: {activePlayers}; Max players: {maxPlayers}");
            return maxPlayers;
        }
    }

    private void Awake()
    { 
        if (Utils.IsNotServer)
            return;

        // Only the server looks up Game, so on clients _game stays null and OnDestroy skips the
        // game unsubscriptions.
        if (ObjectsRegistry.TryGetObjectOfType(typeof(Game), out MonoBehaviour scene))
        {
            _game = (Game)scene;
            _game.GameModeCreated += OnGameModeCreated;
        }
    }

    private void OnGameModeCreated()
    {
        // Each setup handler removes itself, so the chain from game mode creation to team creation
        // runs once.
        _game.GameModeCreated -= OnGameModeCreated;
        _game.GameMode.TeamsCreated += OnTeamsCreated;
        _game.GameMode.ConnectedPlayersChanged += OnConnectedPlayersChanged;
    }

    private void OnTeamsCreated()
    {
        _game.GameMode.TeamsCreated -= OnTeamsCreated;

        _teamA = _game.GameMode.TeamA;
        _teamB = _game.GameMode.TeamB;

        _game.GameMode.TeamA.TeamPlayerAdded += OnPlayerAdded;
        _game.GameMode.TeamA.TeamPlayerRemoved += OnPlayerRemoved;

        _game.GameMode.TeamB.TeamPlayerAdded += OnPlayerAdded;
        _game.GameMode.TeamB.TeamPlayerRemoved += OnPlayerRemoved;
    }
    #endregion

    #region ClientLogic

    /// <summary>
    /// The interactor is cached on both sides because the server uses it to broadcast open and
    /// close. Only clients subscribe to its events, so the server does not react to its own
    /// broadcasts.
    /// </summary>
    public void InitInteractor()
    {
        if (ObjectsRegistry.TryGetObjectOfType(typeof(ClientServerInteractor), out MonoBehaviour scene))
        {
            _interactor = (ClientServerInteractor)scene;

            if (Utils.IsServer)
                return;

            Logger.Log($"{_logStart} Interactor initialized!");
            _interactor.TeamChangerOpenning += OnTeamChangerOpenning;
            _interactor.TeamChangerClosing += OnTeamChangerClosing;
        }
    }
    #endregion

    private void OnDestroy()
    {
        if(_game != null)
        {
            _game.GameMode.TeamsCreated -= OnTeamsCreated;
            _game.GameMode.ConnectedPlayersChanged -= OnConnectedPlayersChanged;
            _game.GameMode.TeamA.TeamPlayerAdded -= OnPlayerAdded;
            _game.GameMode.TeamA.TeamPlayerRemoved -= OnPlayerRemoved;

            _game.GameMode.TeamB.TeamPlayerAdded -= OnPlayerAdded;
            _game.GameMode.TeamB.TeamPlayerRemoved -= OnPlayerRemoved;
        }

        if(_interactor != null)
        {
            _interactor.TeamChangerOpenning -= OnTeamChangerOpenning;
            _interactor.TeamChangerClosing -= OnTeamChangerClosing;
        }
    }

    /// <summary>
    /// Closes only an open changer whose team is now full, so further additions to a full team do
    /// not resend the close. Any team not named Red is treated as blue.
    /// </summary>
    private void OnPlayerAdded(Team team, Player player)
    {
        bool isRed = team.Name == TeamName.Red;

        if ((isRed ? _redChanger.Closed : _blueChanger.Closed) == false && IsTeamFull(team))
        {
            if (isRed)
                _redChanger.Close();
            else
                _blueChanger.Close();

            Logger.Log($"{_logStart} Closing Team changer {team.Name}");
            _interactor.CloseTeamChanger(team.Name);
        }
    }

    /// <summary>
    /// Mirror of OnPlayerAdded: reopens only a closed changer whose team has fallen below the
    /// limit.
    /// </summary>
    private void OnPlayerRemoved(Team team, Player player)
    {
        bool isRed = team.Name == TeamName.Red;

        if ((isRed ? _redChanger.Closed : _blueChanger.Closed) && !IsTeamFull(team))
        {
            if (isRed)
                _redChanger.Open();
            else
                _blueChanger.Open();

            Logger.Log($"{_logStart} Opening Team changer {team.Name}");
            _interactor.OpenTeamChanger(team.Name);
        }
    }

    /// <summary>
    /// Ignores the passed count and reads ConnectedPlayers directly. At most one player per
    /// overfull team is moved per call, the last one in its list. Example with max 1, team A at 2
    /// and team B at 0: the last A player moves to B, leaving 1 and 1, and the team B check then
    /// finds nothing to do. An empty team is skipped, so its changer is not reopened here.
    /// </summary>
    private void OnConnectedPlayersChanged(int players)
    {
        if (Initialized == false)
            return;

        // With no one connected MaxPlayers would be 0, so balancing is skipped.
        if (_game.GameMode.ConnectedPlayers == 0)
            return;

        int maxPlayers = MaxPlayers;
        int playersInTeamA = _teamA.Count;
        if (playersInTeamA > 0)
        {
            if (playersInTeamA > maxPlayers)
            {
                IReadOnlyList<Player> players1 = _teamA.Players;
                Player player = players1[players1.Count-1];
                _teamA.Remove(player);
                _teamB.Add(player);
            }
            else if (playersInTeamA < maxPlayers)
            {
                // Opened without checking Closed, so an already open changer still triggers a
                // broadcast.
                _redChanger.Open();
                _interactor.OpenTeamChanger(TeamName.Red);
            }

        }

        int playersInTeamB = _teamB.Count;
        if (playersInTeamB > 0)
        {
            if (playersInTeamB > maxPlayers)
            {
                IReadOnlyList<Player> players1 = _teamB.Players;
                Player player = players1[players1.Count-1];
                _teamB.Remove(player);
                _teamA.Add(player);
            }
            else if (playersInTeamB < maxPlayers)
            {
                _blueChanger.Open();
                _interactor.OpenTeamChanger(TeamName.Blue);
            }
        }
    }

    /// <summary>
    /// Full means at least MaxPlayers members. With 3 connected the limit is 2, so a team of 2
    /// counts as full.
    /// </summary>
    private bool IsTeamFull(Team targetTeam)
    {
        int maxPlayers = MaxPlayers;
        int playersInTeam = targetTeam.Count;
        Logger.Log($"{_logStart} " +
                   $"Connected players: {_game.GameMode.ConnectedPlayers} " +
                   $"Players in team {targetTeam.Name}: {playersInTeam}");

        if (playersInTeam >= maxPlayers)
        {
            Logger.Log($"{_logStart} Team {targetTeam.Name} is full!");
            return true;
        }
        return false;
    }

    /// <summary>
    /// Client-side mirror of the server's decision; any value other than Red opens the blue
    /// changer.
    /// </summary>
    private void OnTeamChangerOpenning(TeamName team)
    {
        if (Utils.IsServer)
            return;

        Logger.Log($"{_logStart} OnTeamChangerOpenning");
        if (team == TeamName.Red)
            _redChanger.Open();
        else
            _blueChanger.Open();
    }

    private void OnTeamChangerClosing(TeamName team)
    {
        if (Utils.IsServer)
            return;

        Logger.Log($"{_logStart} OnTeamChangerClosing");
        if (team == TeamName.Red)
            _redChanger.Close();
        else
            _blueChanger.Close();
    }
}
