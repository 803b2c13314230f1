/*
 * Base for stat bars: a subclass prepares its visuals in Awake, Init binds the bar to an IStat and
 * a value range, and each ValueChanged from that stat goes to the subclass's OnValueChanged.
 */
using System;
using NaughtyAttributes;
using UnityEngine;

public abstract class Bar : MonoBehaviour
{
    [SerializeField] private Transform _showPoint;
    [SerializeField] private Transform _hidePoint;

    protected Transform ShowPoint => _showPoint;
    protected Transform HidePoint => _hidePoint;

    private IStat _changer;
    protected bool ChangingActiveState;

    protected Vector2 ValueMinMax;
    protected Vector3 StartPosition;

    private void Awake()
    {
        SetupStartValues();
    }

    protected abstract void SetupStartValues();

    public virtual void Init(IStat changer, Vector2 valueMinMax, float curValue)
    {
        // A range whose minimum is not below its maximum is rejected; curValue is applied at once,
        // then the handler subscribes, removing first so repeated Init calls keep one
        // subscription.
        if (valueMinMax.x >= valueMinMax.y)
        {
            throw new ArgumentException("Minimum cannot be greater than or equal to maximum.", nameof(valueMinMax));
        }

        ValueMinMax = valueMinMax;
        _changer = changer;
        OnValueChanged(curValue);
        _changer.ValueChanged -= OnValueChanged;
        _changer.ValueChanged += OnValueChanged;
    }

    private void OnDisable()
    {
        // The subscription is not restored when the bar is enabled again; Init has to be called
        // again.
        if (_changer != null)
        {
            _changer.ValueChanged -= OnValueChanged;
        }
    }

    protected void CheckValueBounds(float value)
    {
        // Only the lower bound is enforced; values above the maximum pass.
        if (value < ValueMinMax.x)
        {
            throw new ArgumentOutOfRangeException(nameof(value), "Value cannot be lower than minimum.");
        }
    }

    protected abstract void OnValueChanged(float value);

    public abstract void Show();

    public abstract void Hide();
}
