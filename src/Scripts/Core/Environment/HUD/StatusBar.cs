/*
 * Per-player HUD panel that shows team points with progress bars, the player's own score, kill,
 * death and objective counts, and, in spectator mode, the round number and round timer.
 * InitInteractor picks a StatusBarUpdater subclass by game mode. From then on, that updater writes
 * team points, bars and the timer through this bar's public properties. RoundStarted and
 * RoundFinished turn the per-frame timer tick on and off. OnDestroy unsubscribes from every source
 * and disposes the updater.
 */
using NaughtyAttributes;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;


public class StatusBar : FollowContainer
{
    [SerializeField] private bool _spectatorMode = false;
    [SerializeField] private PlayerData _data;
    [SerializeField] private Smooth_Follow _follow;
    [SerializeField] private GameObject _visuals;
    [SerializeField] private TMP_Text _teamAPoints;
    [SerializeField] private TMP_Text _teamBPoints;
    [SerializeField] private TMP_Text _scoreView;
    [SerializeField] private TMP_Text _kdo;

    [SerializeField] private TMP_Text _roundView;
    [SerializeField] private TMP_Text _roundTimeView;
    [SerializeField] private Scrollbar _teamAProgress;
    [SerializeField] private Scrollbar _teamBProgress;
    [SerializeField] private Transform _hidePoint;

    private ClientServerInteractor _interactor;
    private GameModeInfo _modeInfo;

    private int _maxPoints;

    private StatusBarUpdater _updater;
    private int _kills;
    private int _deaths;
    private int _objectives;

    private string _roundViewStart;
    private string _roundTimeViewStart;
    private bool _updateRoundTime;

    /// <summary>
    /// Updaters check this before writing points, so nothing is written until a client has found
    /// the interactor.
    /// </summary>
    public bool Active => Utils.IsClient && _interactor != null;
    public TMP_Text TeamAPoints => _teamAPoints;
    public TMP_Text TeamBPoints => _teamBPoints;
    public Scrollbar TeamAProgress => _teamAProgress;
    public Scrollbar TeamBProgress => _teamBProgress;
    public int MaxPoints => _maxPoints;
    public GameModeInfo ModeInfo => _modeInfo;
    public TMP_Text RoundTimeView => _roundTimeView;
    public string RoundTimeViewStart => _roundTimeViewStart;
    public bool SpectatorMode => _spectatorMode;
    /// <summary>
    /// Packs the counts as x = kills, y = deaths, z = objectives.
    /// </summary>
    public Vector3Int KDO => new(_kills, _deaths, _objectives);

    public event UnityAction KDOChanged;


    #region Unity Methods
    private void Start()
    {
        Init(_follow, _follow.to, _hidePoint, true);

        if (_spectatorMode)
        {
            // The label's design-time text becomes a prefix with underscores turned into spaces.
            // The spectator branch returns before touching _data, so spectator bars need no player
            // data.
            _roundViewStart = _roundView.text.Replace('_', ' ');
            // This prefix is only set for spectator bars. Updaters write the timer only when
            // SpectatorMode is set, through their CanSetTime flag.
            _roundTimeViewStart = _roundTimeView.text.Replace('_', ' ');
            UpdateRound(0);
            return;
        }

        UpdateKDO();
        _data.NetworkPlayer.NetworkScore.OnValueChanged += OnScoreChanged;
        // Seeds the label with the current score, since OnValueChanged fires only on later
        // changes.
        OnScoreChanged(0, _data.NetworkPlayer.NetworkScore.Value);
    }

    private void Update()
    {
        if (!_updateRoundTime)
            return;

        // The tick runs only between RoundStarted and RoundFinished, and the updater does the
        // countdown itself.
        _updater.Update(Time.deltaTime);
    }

    private void OnDestroy()
    {
        if (_data != null)
            _data.NetworkPlayer.NetworkScore.OnValueChanged -= OnScoreChanged;

        if (_modeInfo != null)
            _modeInfo.PointsToWinChanged -= OnPointsToWinChanged;

        if (_interactor != null)
            _interactor.ModeRoundChanged -= UpdateRound;

        _updater?.Dispose();
    }
    #endregion


    #region Public Methods
    public void InitInteractor()
    {
        if (Utils.IsServer)
            return;

        // Once set, further calls do nothing. If the registry lookup fails, a later call can
        // retry.
        if (_interactor != null)
            return;

        if (ObjectsRegistry.TryGetObjectOfType(typeof(ClientServerInteractor), out var result))
        {
            _interactor = (ClientServerInteractor)result;
            _modeInfo = ClientMasterInteractor.Instance.ModeInfo;
            // Each updater's constructor subscribes to the interactor and pushes the current team
            // points right away. _maxPoints is therefore set first, because the base updater uses
            // it as the progress divisor.
            _maxPoints = _modeInfo.PointsToWin;
            _modeInfo.PointsToWinChanged += OnPointsToWinChanged;

            // KOTH, KillConfirmed, and XBall or XBallRanked get their own updaters. Every other
            // mode uses the base updater.
            if (_interactor.Mode == GameMode.Modes.KOTH)
            {
                _updater = new StatusBarUpdaterKOTH(this, _interactor);
                Logger.Log("[StatusBar] StatusBarUpdaterKOTH created!");
            }
            else if (_interactor.Mode == GameMode.Modes.KillConfirmed)
            {
                _updater = new StatusBarUpdaterKC(this, _interactor);
                Logger.Log("[StatusBar] StatusBarUpdaterKC created!");
            }
            else if (_interactor.Mode == GameMode.Modes.XBall ||
                     _interactor.Mode == GameMode.Modes.XBallRanked)
            {
                _updater = new StatusBarUpdaterXBall(this, _interactor);
                Logger.Log("[StatusBar] StatusBarUpdaterXBall created!");
            }
            else
            {
                _updater = new StatusBarUpdater(this, _interactor);
                Logger.Log("[StatusBar] StatusBarUpdater created!");
            }

            if (_spectatorMode)
                _interactor.ModeRoundChanged += UpdateRound;

            Logger.Log($"[StatusBar] {name} is initialized");
        }
    }

    public override void UpdateVisualState(bool state)
    {
        _visuals.SetActive(state);
    }

    public void RegisterKill()
    {
        _kills++;
        RegisterKDOUpdate();
    }

    public void RegisterDeath()
    {
        _deaths++;
        RegisterKDOUpdate();
    }

    public void RegisterObjective()
    {
        _objectives++;
        RegisterKDOUpdate();
    }

    public void ResetKDO()
    {
        _kills = 0;
        _deaths = 0;
        _objectives = 0;
        // Also raises KDOChanged, so listeners see the reset.
        RegisterKDOUpdate();
    }

    public void PreparationStarted()
    {
        _updater?.OnPreparation();
    }

    public void RoundStarted()
    {
        _updater?.OnRoundStarted();
        // The updater resets its timer before the tick starts, so the first frame counts down from
        // the full round time.
        _updateRoundTime = true;
    }

    public void RoundFinished()
    {
        _updateRoundTime = false;
    }
    #endregion


    #region Private Methods
    private void RegisterKDOUpdate()
    {
        UpdateKDO();
    }

    private void UpdateKDO()
    {
        // For 3 kills, 1 death and 0 objectives, this shows "K:3 D:1 O:0".
        _kdo.text = string.Format("K:{0} D:{1} O:{2}", _kills, _deaths, _objectives);
        KDOChanged?.Invoke();
    }

    private void OnScoreChanged(int prevValue, int curValue)
    {
        _scoreView.text = string.Format("Score - {0}", curValue);
    }

    private void UpdateRound(int round)
    {
        // For example, a start text of "Round_" becomes the prefix "Round ", and round 2 then
        // shows "Round 2".
        _roundView.text = _roundViewStart + round.ToString();
    }

    private void OnPointsToWinChanged(int value)
    {
        // The next progress update divides by the new value.
        _maxPoints = value;
    }
    #endregion
}
