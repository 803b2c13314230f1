/*
 * Holds one team's roster for a round-based networked game and turns per-player events into team
 * events. The constructor adopts the given player list, subscribes to each player's kill and
 * revive events, pushes the team name to each non-null player, registers the team, and creates a
 * tag counter in KillConfirmed mode. Init then binds a StartArea, taking its colour and team name,
 * and assigns start points; the move, revive and preparation methods later read these from the
 * per-player point map. Kills remove a tag and raise TeamKilled once nobody is alive, and Dispose
 * detaches from the capture point and tag counter and unregisters the team.
 */
using MasterServerToolkit.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Profiling;
using UnityEngine.SocialPlatforms;
using Object = UnityEngine.Object;

public class Team : IDisposable
{
    public event UnityAction<TeamName, int> TeamPlayersChanged;
    public event UnityAction<Team, Player> TeamPlayerAdded;
    public event UnityAction<Team, Player> TeamPlayerRemoved;
    public event UnityAction<NetworkPlayer> TeamPlayerKilled;
    public event UnityAction<NetworkPlayer, TPType> TeamPlayerReviveAndTPHappened;
    public event UnityAction<TeamName> TeamWinRound;
    public event UnityAction<TeamName, float> TeamHoldTimeChanged;
    public event UnityAction<TeamName, int> WinningPointsChanged;
    public event UnityAction<TeamName> TeamKilled;
    public event UnityAction<Team, int> TeamTagsChanged;

    public IReadOnlyList<Player> Players { get { return _players.AsReadOnly(); } }
    public StartArea StartArea { get { return _startArea; } }

    public int Count { get { return _players.Count; } }
    public bool IsEmpty { get { return _players.Count == 0; } }
    public bool IsNotEmpty { get { return !IsEmpty; } }
    /// <summary>
    /// Uses equality rather than &gt;=; Add refuses any addition past MaxPlayers.
    /// </summary>
    public bool IsFull { get { return _players.Count == _modeInfo.MaxTeamPlayers; } }
    public Color Color { get { return _color; } }
    public TeamName Name { get { return _name; } }
    public int FreeSpots { get { return _modeInfo.MaxTeamPlayers - _players.Count; } }
    public int MaxPlayers { get { return _modeInfo.MaxTeamPlayers; } }
    /// <summary>
    /// Zero outside KillConfirmed, where no tag counter exists.
    /// </summary>
    public int Tags
    {
        get
        {
            if (_tags != null)
            {
                return _tags.Count;
            }

            return 0;
        }
    }
    /// <summary>
    /// Equal values are ignored, so WinningPointsChanged fires only on a real change.
    /// </summary>
    public int WinningPoints
    {
        get
        {
            return _winningPoints;
        }
        set
        {
            if (_winningPoints == value)
            {
                return;
            }

            _winningPoints = value;

            Logger.Log($"[{nameof(Team)}] {_name} winning points is set to: {_winningPoints}");

            WinningPointsChanged?.Invoke(_name, _winningPoints);
        }
    }

    private const string _logStart = "[Team]";

    private readonly List<Player> _players = new();
    /// <summary>
    /// Start point per player, filled only by FindPointsForAll and never removed here; in random
    /// mode its values are the points counted as taken.
    /// </summary>
    private readonly Dictionary<Player, Transform> _startPoints = new();
    private readonly GameModeInfo _modeInfo;
    private readonly TeamTags _tags;
    private readonly int _minPlayers = 1;
    private TeamName _name;
    private Color _color;
    private StartArea _startArea;
    private int _winningPoints = 0;

    public Team(TeamName name, Color color, List<Player> players, GameModeInfo modeInfo)
    {
        _modeInfo = modeInfo;

        // MaxPlayers reads _modeInfo, so the mode info has to be assigned first; a mode with no
        // team slots throws.
        if (MaxPlayers < _minPlayers)
        {
            throw new ArgumentOutOfRangeException("MaxPlayers", $"Team MaxPlayers can not be less than {_minPlayers}.");
        }

        _name = name;
        _color = color;
        // The caller's list object becomes the roster itself, so the caller and this team share
        // one list.
        _players = players;

        foreach (var player in _players)
        {
            if (player == null)
            {
                continue;
            }

            player.Network.Killed += OnPlayerKilled;
            player.Network.ReviveAndTPHappened += OnPlayerReviveAndTPHappened;
        }

        // No start area is bound yet, so this only sets the team on each player; start points wait
        // for Init.
        InitPlayersTeam();
        TeamsRegistry.Register(this);

        // Only KillConfirmed gets a tag counter; in other modes _tags stays null.
        if (_modeInfo.Mode == GameMode.Modes.KillConfirmed)
        {
            _tags = new TeamTags();
            _tags.CountChanged += OnTagsCountChanged;
        }
    }

    /// <summary>
    /// The area's name and colour replace the constructor's values before players are re-teamed.
    /// InitPlayersTeam already assigns points now that an area exists, so the FindPointsForAll call
    /// below only fills players still without one.
    /// </summary>
    public void Init(StartArea area)
    {
        _startArea = area;
        _color = _startArea.TeamColor;
        _name = _startArea.Team;

        InitPlayersTeam();

        if (_startArea.CapturePoint != null)
        {
            _startArea.CapturePoint.TeamHoldTimeChanged += OnTeamHoldTimeChanged;
        }

        FindPointsForAll();
    }

    private void InitPlayersTeam()
    {
        foreach (var player in _players)
        {
            if (player == null)
            {
                continue;
            }

            player.Network.ChangeTeam(_name);
        }

        // Players that already have a point keep it.
        if (_startArea != null) FindPointsForAll();
    }

    public void Dispose()
    {
        if (_startArea != null && _startArea.CapturePoint != null)
        {
            _startArea.CapturePoint.TeamHoldTimeChanged -= OnTeamHoldTimeChanged;
        }

        if (_tags != null)
        {
            _tags.CountChanged -= OnTagsCountChanged;
        }

        TeamsRegistry.Unregister(this);
    }

    /// <summary>
    /// Goes through the WinningPoints setter, so WinningPointsChanged fires before TeamWinRound.
    /// </summary>
    public void WinRound()
    {
        Logger.Log($"Team {_name} won the round");

        WinningPoints++;

        TeamWinRound?.Invoke(_name);
    }

    public void OnTeamHoldTimeChanged(TeamName teamName, float time)
    {
        TeamHoldTimeChanged?.Invoke(teamName, time);
    }

    /// <summary>
    /// Sets the score straight to the target, e.g. 3 needed makes it 3 and raises
    /// WinningPointsChanged once, unless it already was 3.
    /// </summary>
    public void WinGame(int pointsToWin)
    {
        if (pointsToWin < 0)
        {
            throw new ArgumentException($"pointsToWin can not be less than 0.", "pointsToWin");
        }

        WinningPoints = pointsToWin;
    }

    /// <summary>
    /// Null entries are skipped, so an empty or all-null roster counts as nobody alive.
    /// </summary>
    public bool IsSomebodyAlive()
    {
        var keepAround = false;
        foreach (var player in _players)
        {
            if (player == null)
            {
                continue;
            }

            if (player.Network.AliveInRound)
            {
                keepAround = true;
                break;
            }
        }

        Logger.Log((keepAround ? "Somebody" : "Nobody") + " is alive in team " + _name.ToString());

        return keepAround;
    }

    public bool Contains(Player player)
    {
        return _players.Contains(player);
    }

    public bool ContainsWithId(ulong id)
    {
        for (int i = 0; i < _players.Count; i++)
        {
            if (_players[i].OwnerClientId == id)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Events fire only if the list actually held the player; a null entry can be removed too, in
    /// which case no handlers are detached and the log shows NULL.
    /// </summary>
    public void Remove(Player player)
    {
        if (_players.Remove(player))
        {
            var playerId = "NULL";

            if (player != null)
            {
                playerId = player.OwnerClientId.ToString();

                player.Network.Killed -= OnPlayerKilled;
                player.Network.ReviveAndTPHappened -= OnPlayerReviveAndTPHappened;
            }

            Logger.Log($"Player {playerId} removed from team {_name}.");

            TeamPlayerRemoved?.Invoke(this, player);
            TeamPlayersChanged?.Invoke(_name, _players.Count);
        }
    }

    /// <summary>
    /// Rejects duplicates and a full team by returning false; e.g. with MaxPlayers 4 and 4 players,
    /// 4 + 1 &gt; 4 refuses. On success all players are re-teamed (assigning points if an area is
    /// bound) before the newcomer's events are subscribed.
    /// </summary>
    public bool Add(Player player)
    {
        if (Contains(player))
        {
            Logger.Log($"Team {_name} already contains a player {player.OwnerClientId} you are trying to add");

            return false;
        }

        if (_players.Count + 1 > MaxPlayers)
        {
            Logger.LogError($"Cannot add more players to team {_name}. It is already full!");

            return false;
        }

        _players.Add(player);

        InitPlayersTeam();

        player.Network.Killed += OnPlayerKilled;
        player.Network.ReviveAndTPHappened += OnPlayerReviveAndTPHappened;

        Logger.Log($"Player {player.OwnerClientId} added to team {_name}.");

        TeamPlayerAdded?.Invoke(this, player);
        TeamPlayersChanged?.Invoke(_name, _players.Count);

        return true;
    }

    /// <summary>
    /// Uses the list index, so in fixed mode a player's point depends on its current list position.
    /// A player for whom no free point is found is logged, skipped, and tried again on the next
    /// call.
    /// </summary>
    public void FindPointsForAll()
    {
        for (int i = 0; i < _players.Count; i++)
        {
            if (!_startPoints.ContainsKey(_players[i]))
            {
                var point = FindPointFor(i, _modeInfo);

                if (point == null)
                {
                    Logger.LogError($"{_logStart} {_name} Couldn't find point for player {_players[i].OwnerClientId}!");

                    continue;
                }

                _startPoints[_players[i]] = point;
            // The player gets its spawn position as soon as the point is recorded.
            _players[i].Network.InitStartPos(point.position);
            }
        }
    }

    /// <summary>
    /// Random mode passes the points already taken so the area can choose among the rest; otherwise
    /// the index picks the point. playerId receives the list index when called from
    /// FindPointsForAll.
    /// </summary>
    public Transform FindPointFor(int playerId, GameModeInfo modeInfo)
    {
        Logger.Log($"{_logStart} {_name} [FindPointFor] Player {playerId}");

        Transform point;

        if (modeInfo.RandomStartPoint)
        {
            point = _startArea.FindRandomFreePoint(_startPoints.Values);
        }
        else
        {
            point = _startArea.FindFreePoint(playerId);
        }

        return point;
    }

    public void MoveAllPlayersToStart()
    {
        foreach (var player in _players)
        {
            MovePlayerToStart(player, true);
        }
    }

    /// <summary>
    /// With a delay each move is scheduled and rechecked when it runs, so a player destroyed or
    /// removed meanwhile is skipped; without one, dead players move at once.
    /// </summary>
    public void MoveDeadPlayersToStart(float delay = 0f)
    {
        foreach (Player player in _players)
        {
            if (player.Network.KilledInRound)
            {
                if (delay > 0f)
                {
                    Utils.WaitAndPerform(delay, () =>
                    {
                        if (player != null && _players.Contains(player))
                        {
                            MovePlayerToStart(player, true);
                        }
                    });
                }
                else
                {
                    MovePlayerToStart(player, true);
                }
            }
        }
    }

    /// <summary>
    /// Requires a recorded start point; the dictionary indexer throws for a player without one.
    /// </summary>
    public void MovePlayerToStart(Player player, bool recenter = true)
    {
        var point = _startPoints[player];

        MovePlayerToPoint(player, point.position, recenter);
    }

    /// <summary>
    /// Addresses the RPC only to the player's own client, lifts the point 0.1 up, and sends nothing
    /// when Utils.HasClients is false.
    /// </summary>
    private void MovePlayerToPoint(Player player, Vector3 point, bool recenter = true)
    {
        var clientRpcParams = new ClientRpcParams { Send = new ClientRpcSendParams { TargetClientIds = player.Network.RpcOwnerClientId } };

        Logger.Log($"{_logStart} Moving player {player.OwnerClientId} to {point}");

        if (Utils.HasClients)
        {
            player.Network.MoveToPointClientRpc(point + Vector3.up * 0.1f, recenter, clientRpcParams);
        }
    }

    public void ReviveLocalAndTP(Player player, TPType tpType)
    {
        // Rest teleports use the start area's rest area; other types use the player's own start
        // point.
        var originPoint = tpType == TPType.Rest ? _startArea.RestArea.transform : _startPoints[player];

        player.Network.ReviveLocalAndTP(originPoint.position, tpType);
    }

    public void ReviveLocalAndTPAll(TPType tpType)
    {
        foreach (Player player in _players)
        {
            ReviveLocalAndTP(player, tpType);
        }
    }

    /// <summary>
    /// Returns early without clients; otherwise each player gets the RPC addressed to its own
    /// client.
    /// </summary>
    public void UpdatePlayersBlink(bool open)
    {
        if (!Utils.HasClients)
        {
            return;
        }

        foreach (var player in _players)
        {
            var clientRpcParams = new ClientRpcParams { Send = new ClientRpcSendParams { TargetClientIds = player.Network.RpcOwnerClientId } };

            player.Network.UpdateBlinkClientRpc(open, clientRpcParams);
        }
    }

    /// <summary>
    /// Bank values reset first, then the optional revive, then re-teaming, which also fills missing
    /// start points.
    /// </summary>
    public void PrepareForNewRound(bool shouldRevive = false, bool enableInput = false)
    {
        StartArea.ResetBanksValues();

        if (shouldRevive)
        {
            ReviveAllPlayers(enableInput);
        }

        InitPlayersTeam();
    }

    /// <summary>
    /// Each non-null player is sent its start point lifted 0.1 up; like MovePlayerToStart this
    /// needs a recorded point.
    /// </summary>
    public void StartPreparation()
    {
        StartArea.ResetBanksValues();

        foreach (var player in _players)
        {
            if (player != null)
            {
                var pos = _startPoints[player].position + Vector3.up * 0.1f;
                player.Network.StartPreparation(pos);
            }
        }
    }

    public void ReviveAllPlayers(bool enableInput)
    {
        foreach (var player in _players)
        {
            if (player != null)
            {
                player.Network.Revive(player.OwnerClientId, enableInput, true);
            }
        }
    }

    public void SpawnPlayersMarkers()
    {
        foreach (var player in _players)
        {
            if (player != null)
            {
                var pos = player.Data.MarkerSocket.transform.position;
                player.Network.SpawnMarker(pos);
            }
        }
    }

    public void SpawnPlayersPods()
    {
        foreach (var player in _players)
        {
            if (player != null)
            {
                player.Network.SpawnPods();
            }
        }
    }

    public void ChangeTeamFreezeState(bool state)
    {
        foreach (Player player in _players)
        {
            if (player == null)
            {
                continue;
            }

            player.Network.ChangeFreezeState(state);
        }
    }

    public void UpdateGameInfoVisibleState(bool state)
    {
        foreach (Player player in _players)
        {
            if (player == null)
            {
                continue;
            }

            player.Network.UpdateGameInfoVisibleState(state);
        }
    }

    /// <summary>
    /// Seeds from index 0, so at least one player is required, then keeps the latest LastDeathTime
    /// by Time; e.g. 3.0, 5.2 and 4.1 give 5.2.
    /// </summary>
    public NetworkTime LastDeathTime()
    {
        var maxTime = _players[0].Network.LastDeathTime;
        for (int i = 1; i < _players.Count; i++)
        {
            var deathTime = _players[i].Network.LastDeathTime;
            if (maxTime.Time < deathTime.Time)
            {
                Logger.Log($"Player {_players[i].OwnerClientId} Death Time: {deathTime.Time}");

                maxTime = _players[i].Network.LastDeathTime;
            }
        }

        Logger.Log($"Team {_name} last death time: {maxTime.Time}");

        return maxTime;
    }

    /// <summary>
    /// A player no longer on the roster has this handler detached and is ignored. Otherwise one tag
    /// is removed in KillConfirmed, the kill is relayed, and TeamKilled fires if IsSomebodyAlive
    /// finds nobody left.
    /// </summary>
    private void OnPlayerKilled(NetworkPlayer player)
    {
        if (!_players.Contains(player.Data.Player))
        {
            player.Killed -= OnPlayerKilled;

            return;
        }

        Logger.Log($"[{nameof(Team)}] player {player.OwnerClientId} OnPlayerKilled");

        if (_tags != null)
        {
            _tags.Remove();
        }

        TeamPlayerKilled?.Invoke(player);

        if (!IsSomebodyAlive())
        {
            TeamKilled?.Invoke(_name);
        }
    }

    /// <summary>
    /// Same roster check as for kills: outsiders are unsubscribed, members are relayed.
    /// </summary>
    private void OnPlayerReviveAndTPHappened(NetworkPlayer player, TPType tpType)
    {
        if (!_players.Contains(player.Data.Player))
        {
            player.ReviveAndTPHappened -= OnPlayerReviveAndTPHappened;

            return;
        }

        Logger.Log($"[{nameof(Team)}] player {player.OwnerClientId} OnPlayerReviveAndTPHappened");

        TeamPlayerReviveAndTPHappened?.Invoke(player, tpType);
    }

    /// <summary>
    /// Stepping i back after a removal rechecks the slot the next entry shifted into.
    /// </summary>
    public void RemoveNullPlayers()
    {
        for (int i = 0; i < _players.Count; i++)
        {
            if (_players[i] == null)
            {
                Remove(_players[i]);

                --i;
            }
        }
    }

    /// <summary>
    /// Null entries are skipped, so an empty or all-null roster reports ready.
    /// </summary>
    public bool AllReadyForRound()
    {
        for (int i = 0; i < _players.Count; i++)
        {
            if (_players[i] == null)
            {
                continue;
            }

            if (!_players[i].Network.PreparationFinished)
            {
                return false;
            }
        }

        return true;
    }

    private void OnTagsCountChanged(int count)
    {
        Logger.Log($"{_logStart} Team {Name} tags changed to: {count}");

        TeamTagsChanged?.Invoke(this, count);
    }

    /// <summary>
    /// Only meaningful in KillConfirmed, the one mode that creates _tags.
    /// </summary>
    public void OnTagClaimed()
    {
        _tags.Add();
    }

    public void ResetTags()
    {
        _tags.ResetValues();
    }
}
