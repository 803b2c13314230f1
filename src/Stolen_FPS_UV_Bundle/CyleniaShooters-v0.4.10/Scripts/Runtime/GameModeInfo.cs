using System.Collections.Generic;
using NaughtyAttributes;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// Per-mode settings asset. The setters log and raise events only when the value actually changes.
/// Only RequiredPlayers, PointsToWin, HitCount and InRoomWaitingTime raise change events.
/// </summary>
[CreateAssetMenu(fileName = "GameModeInfo", menuName = "SO/Game Mode/Game Mode Info", order = 51)]
public class GameModeInfo : ScriptableObject
{
    public event UnityAction<int> RequiredPlayersChanged;
    public event UnityAction<int> PointsToWinChanged;
    public event UnityAction<int> HitCountChanged;
    public event UnityAction<float> WaitingTimeChanged;
    
    [SerializeField] private bool _active;
    [SerializeField] private GameMode.Modes _mode;
    [SerializeField] private string _name;
    [SerializeField] private GameMode _template;
    [SerializeField] private ModeEvents _events;
    
    [SerializeField] private int _pointsToWin;
    [SerializeField] private int _advantageToWin;
    [SerializeField] private int _requiredPlayers;
    [SerializeField] private float _inRoomWaitingTime;
    [SerializeField] private float _timeForFirstPreparation;
    [SerializeField] private float _timeForPreparation;
    [SerializeField] private float _timeForPlayersReady;
    [SerializeField] private float _timeForRound;
    [SerializeField] private float _timeForRoundEnd;
    /// <summary>
    /// This is a percentage, limited to 0–100 in steps of 1 in the inspector.
    /// </summary>
    [SerializeField, SnapRange(0, 100, 1)] private int _tradeChance = 50;
    [SerializeField] private float _deathTPDelay = 5;
    [SerializeField] private bool _useDeathParticles = true;
    [SerializeField] private int _hitCount;
    [SerializeField] private bool _ranked;
    [SerializeField] private bool _tpToPitOnDeath;
    [SerializeField] private bool _concedeLocal;
    [SerializeField] private bool _concedeTeam;
    [SerializeField] private bool _randomStartPoint;
    [SerializeField] private bool _friendlyFire;
    [SerializeField] private bool _quickPlay;
    [SerializeField] private bool _midGameJoin;
    [SerializeField] private bool _rampingEnabled = true;
    [SerializeField] private float _fireRate = 10.5f;
    [SerializeField] private bool _infiniteAmmo;
    [SerializeField] private bool _infiniteStamina;
    [SerializeField] private bool _infiniteHealth;
    [SerializeField] private bool _endlessRounds;
    [SerializeField] private bool _gameEndRewards;
    [SerializeField] private MidGameJoinModes _midGameJoinMode;
    
    /// <summary>
    /// These are hidden in the inspector but still serialized. ResetValues copies them back into
    /// the live fields.
    /// </summary>
    [HideInInspector, SerializeField] private float _defaultWaitingTime;
    [HideInInspector, SerializeField] private int _defaultMaxPlayers;
    [HideInInspector, SerializeField] private float _defaultWarmupTime;
    [HideInInspector, SerializeField] private float _defaultRoundTime;
    [HideInInspector, SerializeField] private float _defaultRoundEndTime;
    [HideInInspector, SerializeField] private int _defaultPointsToWin;
    [HideInInspector, SerializeField] private int _defaultHitCount;
    [HideInInspector, SerializeField] private bool _defaultFriendlyFire;
    [HideInInspector, SerializeField] private bool _defaultRampingEnabled;
    [HideInInspector, SerializeField] private float _defaultFireRate;
    [HideInInspector, SerializeField] private bool _defaultInfiniteAmmo;
    [HideInInspector, SerializeField] private bool _defaultInfiniteStamina;
    [HideInInspector, SerializeField] private bool _defaultInfiniteHealth;
    [HideInInspector, SerializeField] private bool _defaultEndlessRounds;

    private const string _logStart = "[GameModeInfo]";
    
    public bool Active => _active;
    public GameMode.Modes Mode => _mode;
    public string Name => _name;
    public GameMode Template => _template;
    public ModeEvents Events => _events;
    
    public bool Ranked => _ranked;
    public bool TPToPitOnDeath => _tpToPitOnDeath;
    public bool QuickPlay => _quickPlay;
    public bool ConcedeLocal => _concedeLocal;
    public bool ConcedeTeam => _concedeTeam;
    public bool RandomStartPoint => _randomStartPoint;
    public bool MidGameJoin => _midGameJoin;
    
    public int TradeChance => _tradeChance;
    public float DeathTPDelay => _deathTPDelay;
    public bool UseDeathParticles => _useDeathParticles;
    public bool GameEndRewards => _gameEndRewards;
    
    public MidGameJoinModes MidGameJoinMode => _midGameJoinMode;
    
    public int PointsToWin
    {
        get => _pointsToWin;
        set
        {
            // Setting the same value neither logs nor raises PointsToWinChanged.
            if (_pointsToWin == value)
                return;
            _pointsToWin = value;
            Logger.Log($"{_logStart} Mode {_mode} info {nameof(PointsToWin)} changed to {_pointsToWin}!");
            PointsToWinChanged?.Invoke(_pointsToWin);
        }
    }

    public int AdvantageToWin => _advantageToWin;

    public int RequiredPlayers
    {
        get => _requiredPlayers;
        set
        {
            if (_requiredPlayers == value)
                return;
            _requiredPlayers = value;
            // Listeners get the new count only after it has been stored, so reading
            // RequiredPlayers inside the handler gives the new value.
            Logger.Log($"{_logStart} Mode {_mode} info Max players changed to {_requiredPlayers}!");
            RequiredPlayersChanged?.Invoke(_requiredPlayers);
        }
    }

    /// <summary>
    /// Half rounds up: 5 required gives floor(2.5 + 0.5) = 3, 4 gives floor(2 + 0.5) = 2, and 0
    /// gives 0.
    /// </summary>
    public int MaxTeamPlayers => Mathf.FloorToInt(RequiredPlayers / 2f + .5f);
    
    public float InRoomWaitingTime
    {
        get => _inRoomWaitingTime;
        set
        {
            if (_inRoomWaitingTime == value)
                return;
            _inRoomWaitingTime = value;
            Logger.Log($"{_logStart} Mode {_mode} info Waiting time changed to {_inRoomWaitingTime}!");
            WaitingTimeChanged?.Invoke(_inRoomWaitingTime);
        }
    }

    /// <summary>
    /// Unlike InRoomWaitingTime, this setter raises no event, so a change is only logged.
    /// </summary>
    public float TimeForFirstPreparation
    {
        get => _timeForFirstPreparation;
        set
        {
            if (_timeForFirstPreparation == value)
                return;
            _timeForFirstPreparation = value;
            Logger.Log($"{_logStart} Mode {_mode} info Warmup time changed to {_timeForFirstPreparation}!");
        }
    }
    /// <summary>
    /// Read-only and not restored by ResetValues, like TimeForPlayersReady and AdvantageToWin.
    /// </summary>
    public float TimeForPreparation => _timeForPreparation;

    public float TimeForPlayersReady => _timeForPlayersReady;

    public float TimeForRound
    {
        get => _timeForRound;
        set
        {
            // The float comparison is exact, so any difference at all counts as a change.
            if (_timeForRound == value) return;

            _timeForRound = value;
            Logger.Log($"{_logStart} Mode {_mode} info {nameof(_timeForRound)} changed to {_timeForRound}!");
        }
    }

    public float TimeForRoundEnd
    {
        get => _timeForRoundEnd;
        set
        {
            if (_timeForRoundEnd == value) return;

            _timeForRoundEnd = value;
            Logger.Log($"{_logStart} Mode {_mode} info {nameof(_timeForRoundEnd)} changed to {_timeForRoundEnd}!");
        }
    }
    
    public int HitCount
    {
        get => _hitCount;
        set
        {
            if (_hitCount == value)
                return;
            _hitCount = value;
            Logger.Log($"{_logStart} Mode {_mode} info Hit count changed to {_hitCount}!");
            HitCountChanged?.Invoke(_hitCount);
        }
    }
    public bool FriendlyFire
    {
        get => _friendlyFire;
        set
        {
            if(_friendlyFire == value) return;
            _friendlyFire = value;
            Logger.Log($"{_logStart} Mode {_mode} info {nameof(_friendlyFire)} changed to {_friendlyFire}!");
        }
    }

    public bool RampingEnabled
    {
        get => _rampingEnabled;
        set
        {
            if(_rampingEnabled == value) return;
            _rampingEnabled = value;
            Logger.Log($"{_logStart} Mode {_mode} info {nameof(_rampingEnabled)} changed to {_rampingEnabled}!");
        }
    }

    public float FireRate
    {
        get => _fireRate;
        set
        {
            if(_fireRate == value) return;
            _fireRate = value;
            Logger.Log($"{_logStart} Mode {_mode} info {nameof(_fireRate)} changed to {_fireRate}!");
        }
    }

    public bool InfiniteAmmo
    {
        get => _infiniteAmmo;
        set
        {
            if (_infiniteAmmo == value) return;
            _infiniteAmmo = value;
            Logger.Log($"{_logStart} Mode {_mode} info {nameof(_infiniteAmmo)} changed to {_infiniteAmmo}!");
        }
    }

    public bool InfiniteStamina
    {
        get => _infiniteStamina;
        set
        {
            if(_infiniteStamina == value) return;
            _infiniteStamina = value;
            Logger.Log($"{_logStart} Mode {_mode} info {nameof(_infiniteStamina)} changed to {_infiniteStamina}!");
        }
    }

    public bool InfiniteHealth
    {
        get => _infiniteHealth;
        set
        {
            if (_infiniteHealth == value) return;
            _infiniteHealth = value;
            Logger.Log($"{_logStart} Mode {_mode} info {nameof(_infiniteHealth)} changed to {_infiniteHealth}!");
        }
    }
    
    public bool EndlessRounds
    {
        get => _endlessRounds;
        set
        {
            if(_endlessRounds == value) return;
            _endlessRounds = value;
            Logger.Log($"{_logStart} Mode {_mode} info {nameof(_endlessRounds)} changed to {_endlessRounds}!");
        }
    }

    /// <summary>
    /// Returns the asset's own list, so changes made through it alter the asset's states.
    /// </summary>
    public List<State> States => _states;

    [SerializeField] private List<State> _states = new List<State>();

    /// <summary>
    /// Goes through the setters so that change events and logs fire for each value that differs.
    /// Mode, name, trade chance, death settings, the ranked and join flags, and preparation times
    /// are not reset.
    /// </summary>
    public void ResetValues()
    {
        InRoomWaitingTime = _defaultWaitingTime;
        RequiredPlayers = _defaultMaxPlayers;
        TimeForFirstPreparation = _defaultWarmupTime;
        TimeForRound = _defaultRoundTime;
        TimeForRoundEnd = _defaultRoundEndTime;
        PointsToWin = _defaultPointsToWin;
        HitCount = _defaultHitCount;
        FriendlyFire = _defaultFriendlyFire;
        RampingEnabled = _defaultRampingEnabled;
        FireRate = _defaultFireRate;
        InfiniteAmmo = _defaultInfiniteAmmo;
        InfiniteStamina = _defaultInfiniteStamina;
        InfiniteHealth = _defaultInfiniteHealth;
        EndlessRounds = _defaultEndlessRounds;
        Logger.Log($"{_logStart} Mode {_mode} info values are reset!");
    }

    /// <summary>
    /// Writes the field directly, with no log or event, unlike the setters.
    /// </summary>
    public void UpdateMidGameJoinState(bool state)
    {
        _midGameJoin = state;
    }
}
