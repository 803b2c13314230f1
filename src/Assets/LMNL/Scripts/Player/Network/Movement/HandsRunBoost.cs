/*
 * Client-side arm-swing run boost. Over each _sampleDurationS window it sums each hand's per-frame
 * local movement and drops a hand held above 90% of the camera's height. It clamps the total into
 * _minMaxAmplitude and maps it to a multiplier between 1 and _resultScale for both Mover and
 * Stamina. While deactivated, crouching or in stamina regen delay, it sends 1 instead.
 */
using System.Collections.Generic;
using NaughtyAttributes;
using UnityEngine;

// Main logic is: Position of hands of last second * coefficient = bonus speed
# pragma warning disable CS0414
public class HandsRunBoost : MonoBehaviour
{
    [SerializeField] private PlayerData _data;

    [SerializeField] private Transform _leftHand;
    [SerializeField] private Transform _rightHand;
    [SerializeField] private float _sampleDurationS;
    [SerializeField, MinMaxSlider(0, 10)] private Vector2 _minMaxAmplitude;
    [SerializeField] private float _resultScale;

    private const string _logStart = "[HandsRunBoost]";

    private float _passedTime;
    private Vector3 _lastLPos;
    private Vector3 _lastRPos;
    private readonly List<float> _lDeltas = new List<float>();
    private readonly List<float> _rDeltas = new List<float>();
    private float minLimit;

    private bool _active = true;

    private void Awake()
    {
        // Starting positions, so that the first delta measures real movement.
        _lastLPos = _leftHand.transform.localPosition;
        _lastRPos = _rightHand.transform.localPosition;
    }

    private void Update()
    {
        // Servers skip sampling entirely.
        if (Utils.IsServer)
        {
            return;
        }

        // At the window's end the boost is applied and the samples cleared. That frame's movement
        // folds into the next sample, because the last positions aren't updated here.
        if (_passedTime >= _sampleDurationS)
        {
            _passedTime = 0;
            ApplyBoost(!_active);
            _lDeltas.Clear();
            _rDeltas.Clear();
        }
        else
        {
            SaveDeltas();
            _passedTime += Time.deltaTime;
        }
    }

    private void SaveDeltas()
    {
        float lDelta = (_leftHand.transform.localPosition - _lastLPos).magnitude;
        _lDeltas.Add(lDelta);
        float rDelta = (_rightHand.transform.localPosition - _lastRPos).magnitude;
        _rDeltas.Add(rDelta);

        _lastLPos = _leftHand.transform.localPosition;
        _lastRPos = _rightHand.transform.localPosition;
    }

    private void ApplyBoost(bool noBoost)
    {
        if (noBoost)
        {
            _data.Mover.UpdateHandsRunBoost(1f);
            _data.Stamina.UpdateHandsRunBoost(1f, 1f, _resultScale);
            return;
        }

        float lBoost = CalculateBoost(_lDeltas);
        float rBoost = CalculateBoost(_rDeltas);

        // A hand raised above 90% of the camera's local height adds nothing.
        if (_leftHand.transform.localPosition.y > _data.camera.transform.localPosition.y * 0.9f)
        {
            lBoost = 0;
        }

        if (_rightHand.transform.localPosition.y > _data.camera.transform.localPosition.y * 0.9f)
        {
            rBoost = 0;
        }

        float delta = lBoost + rBoost;
        float clampedDelta = delta;
        // With a range of 1 to 4, a total of 0.3 becomes 1 and a total of 6 becomes 4 before
        // Utils.Remap maps it against 1 and _resultScale.
        if (delta < _minMaxAmplitude.x)
        {
            clampedDelta = _minMaxAmplitude.x;
        }
        else if (delta > _minMaxAmplitude.y)
        {
            clampedDelta = _minMaxAmplitude.y;
        }
        float resultBoost = Utils.Remap(clampedDelta, _minMaxAmplitude.x, _minMaxAmplitude.y, 1f, _resultScale);

        // Crouching or an active regen delay resets both multipliers to 1.
        if (!_data.Mover.isCrouching)
        {
            if (_data.Stamina.RegenDelayActive)
            {
                _data.Mover.UpdateHandsRunBoost(1f);
                _data.Stamina.UpdateHandsRunBoost(1f, 1f, _resultScale);
                return;
            }

            _data.Mover.UpdateHandsRunBoost(resultBoost);
            _data.Stamina.UpdateHandsRunBoost(resultBoost, 1f, _resultScale);
            return;
        }

        _data.Mover.UpdateHandsRunBoost(1f);
        _data.Stamina.UpdateHandsRunBoost(1f, 1f, _resultScale);

    }

    /// <summary>
    /// Returns the total path length over the window, so longer windows give larger totals.
    /// </summary>
    private float CalculateBoost(List<float> deltas)
    {
        float result = 0;
        for (int i = 0; i < deltas.Count; i++)
        {
            result += deltas[i];
        }

        return result;
    }

    public void Activate()
    {
        _active = true;
    }

    public void Deactivate()
    {
        _active = false;
    }
}
