/*
 * Resizes _scaleObject to follow a stat value, between a uniform minimum and the scale this
 * component's own transform had in Awake. Init checks the range, applies the current value and
 * then subscribes to ValueChanged, and OnDestroy unsubscribes.
 */
using System;
using UnityEngine;
using UnityEngine.Events;

public class Vignette : MonoBehaviour
{
    [SerializeField] GameObject _scaleObject;
    [SerializeField] float _minScaleFactor;
    float _smoothFactor = 1;
    [SerializeField, Range(0.1f, 1f)] float _lerpSpeed;

    IStat _changer;
    Vector2 _valueMinMax;
    Vector3 _minScale, _maxScale;

    void Awake()
    {
        _maxScale = transform.localScale;
    }

    public void Init(IStat changer, Vector2 valueMinMax , float curValue)
    {
        if(valueMinMax.x >= valueMinMax.y)
        {
            throw new ArgumentException("Minimum cannot be greater than or equal to maximum.", nameof(valueMinMax));
        }
        
        _valueMinMax = valueMinMax;
        _changer = changer;
        OnValueChanged(curValue);
        // Removing the handler first keeps repeated Init calls from subscribing it twice.
        _changer.ValueChanged -= OnValueChanged;
        _changer.ValueChanged += OnValueChanged;
    }

    private void OnDestroy()
    {
        if (_changer != null)
        {
            _changer.ValueChanged -= OnValueChanged;
        }
    }

    void OnValueChanged(float value)
    {
        CheckValueBounds(value);

        // Example: range (0, 100) and value 50 give a factor of 0.5; with _smoothFactor 1 and
        // _lerpSpeed 0.5 the smoothed factor becomes 0.75. Values above the maximum pass the
        // bounds check, but Vector3.Lerp clamps its t, so the scale never goes past the maximum.
        float factor = (value - _valueMinMax.x) / (_valueMinMax.y - _valueMinMax.x);
        _smoothFactor = Mathf.Lerp(_smoothFactor, factor, _lerpSpeed);
        _minScale = (Vector3.one) * _minScaleFactor;
        _scaleObject.transform.localScale = Vector3.Lerp(_minScale, _maxScale, _smoothFactor);
    }

    void CheckValueBounds(float value)
    {
        if(value < _valueMinMax.x)
        {
            throw new ArgumentOutOfRangeException(nameof(value), "Value cannot be lower than minimum.");
        }
    }
}
