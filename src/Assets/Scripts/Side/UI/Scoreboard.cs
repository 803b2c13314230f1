/*
 * Client-side team scoreboard. When a player registers, it takes a view out of a pool of unused
 * score views, and it returns that view to the pool when the player unregisters. Players already
 * registered at Start are replayed through the same handler. While the board is shown, or always
 * for a spectator board, Refresh runs every _refreshDelay seconds. Refresh pushes each player's
 * stats into their view and files the view under the team A or B container. When anything changed,
 * it re-sorts both teams and sums their totals. On the server every entry point returns early.
 */
using System;
using System.Collections.Generic;
using TMPro;
using Unity.Netcode;
using UnityEngine;

public class Scoreboard : FollowContainer
{
    [SerializeField] private bool _spectator;
    [SerializeField, SnapRange(0.5f, 3f, 0.1f)] private float _refreshDelay;
    [SerializeField] private Smooth_Follow _follow;
    [SerializeField] private List<PlayerScoreView> _availableScoreViews = new List<PlayerScoreView>();
    [SerializeField] private Transform _hidePoint;
    [SerializeField] private GameObject _visuals;
    [SerializeField] private PlayerScoreView _localPlayerView;
    [SerializeField] private Transform _teamAContainer;
    [SerializeField] private Transform _teamBContainer;
    [SerializeField] private TMP_Text _teamATotal;
    [SerializeField] private TMP_Text _teamBTotal;

    /// <summary>
    /// Maps a player's owner client id to the score view assigned to them. A view is in this map or
    /// in _availableScoreViews, never both.
    /// </summary>
    private readonly Dictionary<ulong, PlayerScoreView> _playerViewPairs = new Dictionary<ulong, PlayerScoreView>();
    private readonly List<PlayerScoreView> _teamAViews = new List<PlayerScoreView>();
    private readonly List<PlayerScoreView> _teamBViews = new List<PlayerScoreView>();
    private const string _logStart = "[Scoreboard]";

    // Refresh logic
    private float _passedTime = 0f;
    private bool _shouldRefresh = false;
    private bool ShouldRefresh
    {
        get
        {
            // A spectator board always refreshes, whatever Show or Hide set.
            return _shouldRefresh || _spectator;
        }
        set
        {
            _shouldRefresh = value;
        }
    }

    private void Awake()
    {
        if (Utils.IsServer)
        {
            return;
        }

        // The local player's dedicated view is put into the pool so that registration can hand it
        // out like any other view.
        if (_localPlayerView != null && !_availableScoreViews.Contains(_localPlayerView))
        {
            _availableScoreViews.Add(_localPlayerView);
        }
        PlayersRegistry.Registered += OnPlayerRegistered;
        PlayersRegistry.Unregistered += OnPlayerUnregistered;

        _teamATotal.text = 0.ToString();
        _teamBTotal.text = 0.ToString();
    }

    private void Start()
    {
        if (Utils.IsServer)
        {
            return;
        }

        if (Utils.NetworkManagerExists)
        {
            Logger.Log($"{_logStart} Local player id: {Utils.LocalClientId}");
        }
        Init(_follow, _follow.to, _hidePoint, true);
        // Players who registered before this component subscribed are fed through
        // OnPlayerRegistered. Its duplicate check skips anyone already added by the event.
        Utils.W2(() =>
        {
            for (int i = 0; i < PlayersRegistry.Players.Count; i++)
            {
                OnPlayerRegistered(PlayersRegistry.Players[i]);
            }
        });
    }

    private void OnDestroy()
    {
        PlayersRegistry.Registered -= OnPlayerRegistered;
        PlayersRegistry.Unregistered -= OnPlayerUnregistered;
    }

    public override void UpdateVisualState(bool state)
    {
        _visuals.SetActive(state);
    }

    public override void Show()
    {
        base.Show();
        Refresh();
        ShouldRefresh = true;
    }

    public override void Hide()
    {
        base.Hide();
        ShouldRefresh = false;
    }

    private void OnPlayerRegistered(IPlayer iplayer)
    {
        Player player = (Player)iplayer;

        // Duplicate registrations for the same client id are ignored, so a player never holds two
        // views.
        if (_playerViewPairs.ContainsKey(player.OwnerClientId))
        {
            Logger.LogWarning($"{_logStart} Player {player.OwnerClientId} is already registered!", this);
            return;
        }

        int randomSelector = UnityEngine.Random.Range(0, _availableScoreViews.Count);
        PlayerScoreView availableScoreView;
        // The local player gets the dedicated view while it is still in the pool. Other players
        // get a random pooled view.
        if (_localPlayerView != null && player.IsLocalOrOffline && _availableScoreViews.Contains(_localPlayerView))
        {
            availableScoreView = _localPlayerView;
        }
        else
        {
            availableScoreView = _availableScoreViews[randomSelector];
            if (availableScoreView == _localPlayerView && _availableScoreViews.Count > 1)
            {
                // If a remote player draws the local view, the next index is used instead,
                // wrapping around. For example, with 3 views and a draw of 2 landing on the local
                // view, (2+1)%3 = 0 is taken. With only one view left, the local view is handed
                // out anyway.
                availableScoreView = _availableScoreViews[(randomSelector + 1) % _availableScoreViews.Count];
            }
        }

        availableScoreView.gameObject.SetActive(true);
        availableScoreView.Init(player);

        _playerViewPairs[player.OwnerClientId] = availableScoreView;
        // Taking the view out of the pool keeps it from being given to a second player.
        _availableScoreViews.Remove(availableScoreView);

        Logger.Log($"{_logStart} Player {player.OwnerClientId} registered! Available views: {_availableScoreViews.Count}; Its score view: {availableScoreView.name}");

        if (ShouldRefresh)
        {
            Refresh();
        }
    }

    private void OnPlayerUnregistered(IPlayer iplayer)
    {
        Player player = (Player)iplayer;
        RemovePair(player.OwnerClientId);
    }

    private void RemovePair(ulong id)
    {
        if (!_playerViewPairs.ContainsKey(id))
        {
            return;
        }

        PlayerScoreView view = _playerViewPairs[id];
        view.gameObject.SetActive(false);
        // The view leaves its team list and goes back to the pool. Both teams are then re-sorted
        // so that the totals no longer count the departed player.
        RemoveFromTeams(view);
        _availableScoreViews.Add(view);

        _playerViewPairs.Remove(id);
        SortAndScore(_teamAViews, _teamATotal);
        SortAndScore(_teamBViews, _teamBTotal);
        Logger.Log($"{_logStart} Player {id} unregistered! Available views: {_availableScoreViews.Count}");
        if (ShouldRefresh)
        {
            Refresh();
        }
    }

    private void Update()
    {
        if (Utils.IsServer)
        {
            return;
        }

        if (!ShouldRefresh)
        {
            return;
        }

        // Refresh resets _passedTime to zero, so the next refresh comes _refreshDelay seconds
        // later.
        if (_passedTime >= _refreshDelay)
        {
            Refresh();
            return;
        }

        _passedTime += Time.deltaTime;
    }

    public void Refresh()
    {
        if (Utils.IsServer)
        {
            return;
        }

        // Only registered players that already have a view are updated. Teams are assigned here
        // rather than at registration, so a view joins a team on the first refresh.
        _passedTime = 0;
        bool change = false;
        for (int i = 0; i < PlayersRegistry.Players.Count; i++)
        {
            Player player = (Player)PlayersRegistry.Players[i];
            if (!_playerViewPairs.ContainsKey(player.OwnerClientId))
            {
                continue;
            }

            PlayerScoreView view = _playerViewPairs[player.OwnerClientId];
            // The view reports through needsSorting whether the update changed anything that
            // affects order. Sorting is skipped when neither that nor a team move happened.
            view.UpdateInfo(player.Nickname, player.KDO, player.Score, player.AliveInRound, out bool needsSorting);

            if (needsSorting)
            {
                change = true;
            }

            // Blue players go to team B and every other team goes to team A.
            bool isBlueTeam = player.TeamName == TeamName.Blue;
            List<PlayerScoreView> views = isBlueTeam ? _teamBViews : _teamAViews;

            if (!views.Contains(view))
            {
                Transform containersParent = isBlueTeam ? _teamBContainer : _teamAContainer;
                // A player who switched team is removed from the old list before being added to
                // the new one, then reparented under that team's container.
                RemoveFromTeams(view);
                views.Add(view);
                view.RectTransform.SetParent(containersParent, false);
                change = true;
                Logger.Log($"{_logStart} {view.Player.Nickname} Score View added to team {(isBlueTeam ? "Blue" : "Red")}");
            }
        }

        if (!change)
        {
            return;
        }

        SortAndScore(_teamAViews, _teamATotal);
        SortAndScore(_teamBViews, _teamBTotal);
    }

    private void SortAndScore(List<PlayerScoreView> teamViews, TMP_Text teamScore)
    {
        // Sorts by ScoreValue in descending order and sets sibling indexes to match, so the
        // highest scorer is drawn first. For example, scores 5, 12 and 3 become the order 12, 5, 3
        // with a total of 20.
        teamViews.Sort((PlayerScoreView x, PlayerScoreView y) =>
        {
            return y.ScoreValue.CompareTo(x.ScoreValue);
        });
        int value = 0;
        for (int i = 0; i < teamViews.Count; i++)
        {
            value += teamViews[i].ScoreValue;
            teamViews[i].RectTransform.SetSiblingIndex(i);
            Logger.Log($"{_logStart} Setting {teamViews[i].name} sibling id to {i}");
        }

        teamScore.text = value.ToString();
    }

    private void RemoveFromTeams(PlayerScoreView view)
    {
        _teamAViews.Remove(view);
        _teamBViews.Remove(view);
    }
}
