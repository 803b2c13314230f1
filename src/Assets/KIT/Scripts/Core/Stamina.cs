/*
 * Tracks a player's stamina. ChangeValue receives movement flags, drains or regenerates the value
 * within 0.._maxStamina, and raises ValueChanged. Reaching 0 starts a regen delay, during which no
 * change is applied, and lifts the constraints. Without constraints, every call regenerates until
 * stamina climbs back to _percentWithoutConstraints percent of the max. The Bar3D view is shown
 * only while stamina is at or below the visibility threshold.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Events;
using NaughtyAttributes;

public class Stamina : MonoBehaviour, IStat
{
    [SerializeField] private NetworkPlayer _player;
    [SerializeField] private bool _useStamina;
    [SerializeField] private float _maxStamina;
    [SerializeField] private float _staminaDeviation = .5f;
    [SerializeField] private float _staminaIncreaseCoef = .5f;
    [SerializeField] private float _staminaDecreaseCoef = 1f;
    [SerializeField] private float _jumpCost;
    [SerializeField] private float _slideCost;
    [SerializeField] private float _hitCost;
    [SerializeField] private float _regenDelay;
    [SerializeField] private Animator _animator;
    [SerializeField] private Bar3D _staminaView;
    /// <summary>
    /// Percent of max stamina at or below which the bar is shown; UpdateMaxValue also passes it to
    /// the view as a range.
    /// </summary>
    [SerializeField, Tooltip("Delay in seconds stamina regen must wait after stamina reaches 0"), Range(0, 100)] private float _visibilityThresholdPercent;
    public float pronePullingMultiplier;
    [SerializeField, MinMaxSlider(0f, 100f)] private Vector2 _handsRunMinMaxCoef;
    [SerializeField, SnapRange(0f, 100f, .5f)] private float _percentWithoutConstraints;
    
    private float _stamina;
    private bool _regenDelayActive = false;
    private float _handsRunMultiplier;
    /// <summary>
    /// False after stamina hits 0; while it is false, ChangeValue treats every call as
    /// regeneration.
    /// </summary>
    private bool _constraintsActive = true;

    private float StaminaValue
    {
        get => _stamina;
        set
        {
            if (_stamina == value) return;
            _stamina = value;
        }
    }
    public float Value => StaminaValue;
    public float MaxValue => _maxStamina;
    public bool RegenDelayActive => _regenDelayActive;

    public event UnityAction<float> ValueChanged;

    private void Start()
    {
        StaminaValue = _maxStamina;
        UpdateMaxValue(_maxStamina);
    }
    public void ChangeValue(bool up, bool jumped, bool slided, bool isJumping, bool isSliding)
    {
        if (!_useStamina) return;

        // With infinite stamina from the online mode info, the value is held at max and the bar is
        // hidden.
        if(Utils.IsOnline && _player.PlayerModeInfo.InfiniteStamina)
        {
            StaminaValue = _maxStamina;
            UpdateViewVisibility(false);
            return;
        }

        // During the regen delay the value is frozen, but listeners still receive the current
        // value.
        if (_regenDelayActive)
        {
            ValueChanged?.Invoke(StaminaValue);
            return;
        }

        if (!_constraintsActive) up = true;

        float delta;
        // Starting a jump or slide costs a fixed amount; an ongoing jump or slide neither drains
        // nor regenerates.
        if (jumped)
        {
            delta = _jumpCost * -1;
        }
        else if (slided)
        {
            delta = _slideCost * -1;
        }
        else if (isJumping || isSliding)
        {
            delta = 0;
        }
        else
        {
            delta = CalculateDelta(up);
        }
        // Visibility is decided from the value before this call's delta is applied.
        bool state = StaminaValue <= CalculateStaminaPercent(_visibilityThresholdPercent);
        UpdateViewVisibility(state);

        ApplyValueChange(delta);

        ValueChanged?.Invoke(StaminaValue);
    }
    private void ApplyValueChange(float delta)
    {
        // Going below 0 clamps to 0, turns off the constraints and starts the regen delay only if
        // it isn't already running.
        if (StaminaValue + delta < 0)
        {
            StaminaValue = 0;
            _constraintsActive = false;
            if (!_regenDelayActive) StartCoroutine(WaitForRegenRoutine(_regenDelay));
        }
        else if (StaminaValue + delta > _maxStamina)
        {
            StaminaValue = _maxStamina;
        }
        else
        {
            StaminaValue += delta;
        }   
        if(StaminaValue >= CalculateStaminaPercent(_percentWithoutConstraints))
        {
            _constraintsActive = true;
        }
    }
    /// <summary>
    /// Hits bypass the _useStamina, infinite stamina and regen delay checks, and don't raise
    /// ValueChanged.
    /// </summary>
    public void HandleHit()
    {
        ApplyValueChange(_hitCost * -1);
    }
    /// <summary>
    /// Converts a percent of max into an absolute value; for example, 20 with a max of 150 gives
    /// 30.
    /// </summary>
    private float CalculateStaminaPercent(float percent)
    {
        return percent * .01f * _maxStamina;
    }
    private float CalculateDelta(bool up)
    {
        float mult = up ? 1 : -1;
        // Regeneration is _staminaDeviation * _staminaIncreaseCoef, which is 0.5 * 0.5 = 0.25 per
        // call with the defaults. Drain is the negative of _staminaDeviation *
        // _staminaDecreaseCoef, scaled by the prone and hands-run multipliers.
        float losDiff = up ? _staminaIncreaseCoef : _staminaDecreaseCoef * pronePullingMultiplier * _handsRunMultiplier;
        return _staminaDeviation * mult * losDiff;
    }
    public void UpdateMaxValue(float maxValue)
    {
        _maxStamina = maxValue;

        float thresholdValue = CalculateStaminaPercent(_visibilityThresholdPercent);
        // Reinitialises the view with the visibility range and the current value; the current
        // value is not clamped to the new max.
        _staminaView.Init(this, new Vector2(0, thresholdValue), StaminaValue);
    }
    private void UpdateViewVisibility(bool state)
    {
        if (state)
        {
            _staminaView.Show();
        }
        else
        {
            _staminaView.Hide();
        }
    }
    private IEnumerator WaitForRegenRoutine(float delay)
    {
        _regenDelayActive = true;
        yield return Utils.WaitForSeconds(delay);
        _regenDelayActive = false;
    }
    public void UpdateHandsRunBoost(float multiplier, float min, float max)
    {
        // Passes the multiplier and its min..max range, together with the _handsRunMinMaxCoef
        // bounds, to Utils.Remap; CalculateDelta uses the result to scale drain.
        _handsRunMultiplier = Utils.Remap(multiplier, min, max, _handsRunMinMaxCoef.x, _handsRunMinMaxCoef.y);
    }
}
