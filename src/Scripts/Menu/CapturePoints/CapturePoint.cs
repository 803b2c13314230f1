/*
 * Runs a two-team capture point. Trigger callbacks count the red and blue players inside, and
 * UpdateState turns those counts into a fill speed and direction for the progress indicator. The
 * indicator's Filled event marks the point as captured by the team whose bar filled. After a
 * capture, Update accumulates that team's hold time until it reaches TimeToHold, which raises
 * HoldTimePassed at most once per team. Players are ignored until Active is set. ResetValues
 * returns the point and both indicators to neutral and inactive.
 */
using NaughtyAttributes;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

public class CapturePoint : MonoBehaviour, IActivatable
{
    [SerializeField] private ProgressIndicator _progressIndicator;
    [SerializeField] private ProcessIndicator _processIndicator;
    [SerializeField, Expandable] private CapturePointInfo _info;

    /// <summary>
    /// Membership stops a player from being counted twice, since OnTriggerStay fires on every
    /// physics step.
    /// </summary>
    private List<Player> _playersInside = new List<Player>();
    private int _redInside;
    private int _blueInside;
    /// <summary>
    /// Set by the first filled bar and cleared only by ResetValues. It decides whether an empty
    /// point pushes toward its owner or drains.
    /// </summary>
    private bool _captured;
    /// <summary>
    /// The team owning the point; it stays Neutral until the first capture.
    /// </summary>
    private CaptureState _capturedInState;
    /// <summary>
    /// True from a capture until a team's hold threshold is reached; it gates Update.
    /// </summary>
    private bool _holdTimeTicks;
    private bool _holdTimePassed;
    private bool _holdTimePassedRed;
    private bool _holdTimePassedBlue;
    /// <summary>
    /// The current fill rate in percent per second, recalculated whenever the set of players inside
    /// changes.
    /// </summary>
    private float _percentsPerSec;
    private TeamName _teamCaptured;
    private float _redHoldTime;
    private float _blueHoldTime;

    public event UnityAction<TeamName, float, float> HoldTimePassed;
    public event UnityAction<TeamName> PointCaptured;
    public event UnityAction<TeamName, float> TeamHoldTimeChanged;

    /// <summary>
    /// Bars are stored as top and bottom. Which one belongs to red depends on BottomTeamName in the
    /// info asset.
    /// </summary>
    public float BlueProgress => IsRedBottom ? _progressIndicator.ProgressTop : _progressIndicator.ProgressBottom;
    public float RedProgress => IsRedBottom ? _progressIndicator.ProgressBottom : _progressIndicator.ProgressTop;
    public string TeamCaptured => _teamCaptured.ToString();
    /// <summary>
    /// The setters raise TeamHoldTimeChanged only on a real change, so setting an already zero
    /// timer to zero raises nothing.
    /// </summary>
    public float RedHoldTime
    {
        get => _redHoldTime;
        set
        {
            if (_redHoldTime == value)
            {
                return;
            }

            _redHoldTime = value;
            TeamHoldTimeChanged?.Invoke(TeamName.Red, _redHoldTime); 
        }
    }
    public float BlueHoldTime 
    {
        get => _blueHoldTime;
        set
        {
            if (_blueHoldTime == value)
            {
                return;
            }

            _blueHoldTime = value;
            TeamHoldTimeChanged?.Invoke(TeamName.Blue, _blueHoldTime);
        }
    }
    public bool IsHoldTimePassed => _holdTimePassed;
    public bool HoldTimePassedRed => _holdTimePassedRed;
    public bool HoldTimePassedBlue => _holdTimePassedBlue;

    public bool Active { get; set; }

    private bool IsRedBottom => _info.BottomTeamName == TeamName.Red;
    private ProgressIndicator.State IncreaseRed => IsRedBottom ? ProgressIndicator.State.IncreaseBottom : ProgressIndicator.State.IncreaseTop;
    private ProgressIndicator.State IncreaseBlue => IsRedBottom ? ProgressIndicator.State.IncreaseTop : ProgressIndicator.State.IncreaseBottom;

    private enum CaptureState
    {
        Neutral,
        Red,
        Blue
    }

    /// <summary>
    /// Pairs with OnDisable, so a disabled point does not react to fills.
    /// </summary>
    private void OnEnable()
    {
        _progressIndicator.Filled += OnIndicatorFilled;
    }

    private void OnDisable()
    {
        _progressIndicator.Filled -= OnIndicatorFilled;
    }

    private void Start()
    {
        // Starts at the empty-point speed, which is CaptureSpeed times
        // ProgressDecreaseSpeedMultiplier.
        _percentsPerSec = CalculatePercentsPerSec(_info.CaptureSpeed, 0, 0);
        _processIndicator.Init();
        _progressIndicator.Init(IsRedBottom);

        // Offline, the point activates itself; otherwise it waits for Activate.
        if (Utils.IsOffline)
        {
            Activate();
        }
    }

    private void OnTriggerExit(Collider other)
    {
        if (!Active)
        {
            return;
        }

        if (other.TryGetComponent(out RootCollider rootCollider))
        {
            // Players who were never counted, for example because they were dead on arrival, are
            // ignored here.
            if (!_playersInside.Contains(rootCollider.Player))
            {
                return;
            }

            _playersInside.Remove(rootCollider.Player);

            bool isRed = rootCollider.Player.TeamName == TeamName.Red;
            // Any player not on the red team is counted as blue.
            _redInside = isRed ? _redInside - 1 : _redInside;
            _blueInside = isRed ? _blueInside : _blueInside - 1;

            UpdateState();
        }
    }

    private void OnTriggerStay(Collider other)
    {
        if (!Active)
        {
            return;
        }

        if (other.TryGetComponent(out RootCollider rootCollider))
        {
            // Because this runs every physics step, a player already inside when the point becomes
            // active, or one who arrived dead, is counted once they qualify.
            if (_playersInside.Contains(rootCollider.Player) || rootCollider.Player.Network.Dead)
            {
                return;
            }

            _playersInside.Add(rootCollider.Player);

            bool isRed = rootCollider.Player.TeamName == TeamName.Red;
            _redInside = isRed ? _redInside + 1 : _redInside;
            _blueInside = isRed ? _blueInside : _blueInside + 1;

            UpdateState();
        }
    }

    private void Update()
    {
        if (!Active || !_holdTimeTicks)
        {
            return;
        }

        // Only the owning team's timer advances. Once that team's flag is set, its timer stays
        // frozen until reset.
        bool isRed = _teamCaptured == TeamName.Red;

        if (isRed && _holdTimePassedRed)
        {
            return;
        }

        if (!isRed && _holdTimePassedBlue)
        {
            return;
        }

        UpdateHoldTime(isRed);

        // Hold time is not cleared on recapture. With TimeToHold 10, red holds for 6 s, loses the
        // point, then regains it, and the threshold fires after 4 more seconds of red ownership.
        bool isMinHoldTimeFromRedPassed = !_holdTimePassedRed && RedHoldTime >= _info.TimeToHold;
        bool isMinHoldTimeFromBluePassed = !_holdTimePassedBlue && BlueHoldTime >= _info.TimeToHold;

        if (isMinHoldTimeFromRedPassed || isMinHoldTimeFromBluePassed)
        {
            // Ticking stops once a team completes; the next capture switches it on again for the
            // new owner.
            _holdTimeTicks = false;
            _holdTimePassed = true;

            if (_teamCaptured == TeamName.Red)
            {
                _holdTimePassedRed = true;
            }
            if (_teamCaptured == TeamName.Blue)
            {
                _holdTimePassedBlue = true;
            }

            Logger.Log($"[{nameof(CapturePoint)}] Hold time passed for team: {_teamCaptured}");

            // Listeners also receive both teams' current progress percentages.
            HoldTimePassed?.Invoke(_teamCaptured, RedProgress, BlueProgress);
        }
    }

    private void UpdateHoldTime(bool isRed)
    {
        if (isRed)
        {
            RedHoldTime += Time.deltaTime;
        }
        else
        {
            BlueHoldTime += Time.deltaTime;
        }
    }

    private void UpdateState()
    {
        _percentsPerSec = CalculatePercentsPerSec(_info.CaptureSpeed, _redInside, _blueInside);

        // Both teams are present, so the point is contested and the bar freezes; the speed
        // computed above is 0 in this case.
        if (_redInside > 0 && _blueInside > 0)
        {
            StayStill();
            return;
        }

        if (_redInside > 0 || _blueInside > 0)
        {
            CaptureState captureState = _redInside > 0 ? CaptureState.Red : CaptureState.Blue;

            // A team that already owns the point gets no indicator update from its own players, so
            // the bar keeps whatever state it was last given.
            if (_capturedInState == captureState)
            {
                return;
            }

            ProcessCapturing(_redInside, _blueInside);
        }
        else
        {
            // The point is empty.
            ProcessUncapturing();
        }
    }

    private void StayStill()
    {
        _progressIndicator.UpdateState(ProgressIndicator.State.Still, _percentsPerSec);
        _processIndicator.UpdateState(ProcessIndicator.ProcessState.Processing, default);
    }

    private void ProcessCapturing(int redInside, int blueInside)
    {
        CaptureState capture = redInside > 0 ? CaptureState.Red : CaptureState.Blue;
        ProgressIndicator.State state = capture == CaptureState.Red ? IncreaseRed : IncreaseBlue;

        _progressIndicator.UpdateState(state, _percentsPerSec);
        _processIndicator.UpdateState(ProcessIndicator.ProcessState.Processing, default);
    }

    private void ProcessUncapturing()
    {
        // An owned empty point pushes toward its owner's bar at the empty-point speed; an unowned
        // one decreases.
        if (_captured)
        {
            var state = _capturedInState == CaptureState.Red ? IncreaseRed : IncreaseBlue;
            _progressIndicator.UpdateState(state, _percentsPerSec);
        }
        else
        {
            _progressIndicator.UpdateState(ProgressIndicator.State.Decrease, _percentsPerSec);
        }

        if (!_captured)
        {
            _processIndicator.UpdateState(ProcessIndicator.ProcessState.Neutral, default);
            return;
        }

        Color color = _capturedInState == CaptureState.Red ? Color.red : Color.blue;
        ProcessIndicator.ProcessState processState = ProcessIndicator.ProcessState.Captured;
        _processIndicator.UpdateState(processState, color);
    }

    /// <summary>
    /// With CaptureSpeed 10 and AllySpeedBoost 5, one red gives 10 and three reds give 10 + 2*5 =
    /// 20. Any mix of both teams gives 0, and an empty point gives 10 times
    /// ProgressDecreaseSpeedMultiplier.
    /// </summary>
    private float CalculatePercentsPerSec(float defaultSpeed, int redInside, int blueInside)
    {
        if (redInside > 0 && blueInside > 0)
        {
            return 0;
        }

        if (redInside == 0 && blueInside == 0)
        {
            return defaultSpeed * _info.ProgressDecreaseSpeedMultiplier;
        }

        int allyCount = redInside > 0 ? redInside : blueInside;
        float speedBoost = (allyCount - 1) * _info.AllySpeedBoost;

        return defaultSpeed + speedBoost;
    }

    private void OnIndicatorFilled(ProgressIndicator indicator)
    {
        _captured = true;

        // The bottom bar counts as filled only at exactly 100; otherwise the top team is taken as
        // the capturer.
        bool isBottomInidicatorFilled = _progressIndicator.ProgressBottom == 100;
        Color color = isBottomInidicatorFilled ? indicator.BottomColor : indicator.TopColor;
        ProcessIndicator.ProcessState state = ProcessIndicator.ProcessState.Captured;

        _processIndicator.UpdateState(state, color);
        // The filled indicator is frozen so it stops moving after the capture.
        indicator.UpdateState(ProgressIndicator.State.Still, default);

        _teamCaptured = isBottomInidicatorFilled ? _info.BottomTeamName : _info.TopTeamName;
        // The team name is mapped to a CaptureState by comparing strings, and any name other than
        // Red becomes Blue.
        CaptureState capturedInState = _teamCaptured.ToString() == CaptureState.Red.ToString() ? CaptureState.Red : CaptureState.Blue;

        Logger.Log($"[{nameof(CapturePoint)}] Point captured by {_teamCaptured}");

        _capturedInState = capturedInState;
        // Starts or resumes hold-time accumulation in Update for the new owner.
        _holdTimeTicks = true;

        PointCaptured?.Invoke(_teamCaptured);
    }

    public void Activate()
    {
        Logger.Log($"[{nameof(CapturePoint)}] Changing active state to: true");

        Active = true;
    }

    public void Deactivate()
    {
        Logger.Log($"[{nameof(CapturePoint)}] Changing active state to: false");

        Active = false;
    }

    /// <summary>
    /// Deactivates first. Zeroing the hold times raises TeamHoldTimeChanged for each timer that was
    /// nonzero.
    /// </summary>
    public void ResetValues()
    {
        Active = false;

        _holdTimePassed = false;
        _holdTimePassedBlue = false;
        _holdTimePassedRed = false;
        _holdTimeTicks = false;
        _captured = false;
        _playersInside.Clear();
        _redInside = 0;
        _blueInside = 0;
        RedHoldTime = 0;
        BlueHoldTime = 0;
        _capturedInState = CaptureState.Neutral;
        _percentsPerSec = CalculatePercentsPerSec(_info.CaptureSpeed, 0, 0);

        _progressIndicator.ResetValues();

        ProcessIndicator.ProcessState state = ProcessIndicator.ProcessState.Neutral;
        _processIndicator.UpdateState(state, default);
    }
}
