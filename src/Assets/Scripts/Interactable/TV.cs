/*
 * Client-side display of one team's player count against the mode's MaxTeamPlayers, and of the
 * common room waiting time. Start takes mode info from ClientMasterInteractor and shows 0 players.
 * Init finds the ClientServerInteractor once, subscribes to team count and waiting time events,
 * and asks the server to resend team counts. Counts for other teams are ignored.
 */
using TMPro;
using UnityEngine;

public class TV : MonoBehaviour
{
    [SerializeField] private TeamName _team;
    [SerializeField] private TMP_Text _playersAmount;
    [SerializeField] private TMP_Text _timeRemaining;
    private const string _logStart = "[TV]";
    private const string _timeRemainingStart = "Time Remaining: ";
    private const string _waitingForPlayers = "Waiting For Players";
    private ClientServerInteractor _interactor;
    private GameModeInfo _modeInfo;
    private int _players;


    private void Start()
    {
        if (Utils.IsServer)
            return;

        _modeInfo = ClientMasterInteractor.Instance.ModeInfo;
        _modeInfo.RequiredPlayersChanged += OnMaxPlayersChanged;

        OnTeamPlayersChanged(_team, 0);
    }

    public void Init()
    {
        if (Utils.IsServer)
            return;

        if (_interactor == null && ObjectsRegistry.TryGetObjectOfType(typeof(ClientServerInteractor), out MonoBehaviour scene))
        {
            _interactor = (ClientServerInteractor)scene;
            _interactor.TeamPlayersChanged += OnTeamPlayersChanged;
            _interactor.CommonRoomWaitingTimeChanged += OnWaitingTimeChanged;
            _interactor.SyncTeamPlayersServerRpc();

            Logger.Log($"{_logStart} ClientServerInteractor is initialized!");
        }
    }

    private void OnDisable()
    {
        if(_interactor != null)
        {
            _interactor.TeamPlayersChanged -= OnTeamPlayersChanged;
            _interactor.CommonRoomWaitingTimeChanged -= OnWaitingTimeChanged;
        }

        if(_modeInfo != null)
        _modeInfo.RequiredPlayersChanged -= OnMaxPlayersChanged;
    }

    /// <summary>
    /// The new value is not used; the line is redrawn from the last known count and the current
    /// MaxTeamPlayers.
    /// </summary>
    private void OnMaxPlayersChanged(int value)
    {
        OnTeamPlayersChanged(_team, _players);
    }

    private void OnTeamPlayersChanged(TeamName team, int players)
    {
        if (_team != team)
            return;

        UpdatePlayersAmount(players, _modeInfo.MaxTeamPlayers);
    }

    private void OnWaitingTimeChanged(float time)
    {
        UpdateTimeRemaining(time);
    }

    /// <summary>
    /// Keeps the count so that a later change of the maximum can redraw without a new event.
    /// </summary>
    private void UpdatePlayersAmount(int players, int maxPlayers)
    {
        _players = players;
        _playersAmount.text = $"{players}/{maxPlayers}";
    }

    private void UpdateTimeRemaining(float timeLeft)
    {
        // -1 means no countdown yet. Other values are truncated, so 12.8 shows Time Remaining: 12.
        string timeRemaining = timeLeft == -1 ? _waitingForPlayers : _timeRemainingStart + ((int)timeLeft).ToString();
        _timeRemaining.text = timeRemaining;
    }
}
