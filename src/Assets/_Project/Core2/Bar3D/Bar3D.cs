/*
 * Shows a stat by sliding a bone between two local positions, while a StaminaBarContainer, set up
 * hidden, handles showing and hiding the bar.
 */
using System;
using NaughtyAttributes;
using UnityEngine;

public class Bar3D : Bar
{
    [SerializeField] private Transform _bone;
    [SerializeField] private Vector3 _bonePosMin;
    [SerializeField] private Vector3 _bonePosMax;
    [SerializeField, Range(0.1f, 1f)] private float _valueLerpSpeed;
    [SerializeField] private Smooth_Follow _follow;
    [SerializeField] private GameObject _visuals;
    [SerializeField] private StaminaBarContainer _container;

    private void OnEnable()
    {
        Utils.Validate(this, _bone, nameof(_bone));
    }

    protected override void SetupStartValues()
    {
        _container.UpdateVisuals(_visuals);
        _container.Init(_follow, ShowPoint, HidePoint, hidden: true);
    }

    protected override void OnValueChanged(float value)
    {
        CheckValueBounds(value);

        // The normalized value is eased toward by _valueLerpSpeed on each change, not per frame.
        // Example: range 0..100 and value 50 give t 0.5; from a factor of 1 at speed 0.5 the
        // factor becomes 0.75, and Vector3.Lerp (which clamps to 0..1) puts the bone 75% of the
        // way to _bonePosMax.
        float t = (value - ValueMinMax.x) / (ValueMinMax.y - ValueMinMax.x);
        _smoothFactor = Mathf.Lerp(_smoothFactor, t, _valueLerpSpeed);

        _bone.localPosition = Vector3.Lerp(_bonePosMin, _bonePosMax, _smoothFactor);
    }

    private float _smoothFactor = 1f;

    /// <summary>
    /// The container is called only when its state would change.
    /// </summary>
    public override void Show()
    {
        if (_container.Hidden)
        {
            _container.Show();
        }
    }

    public override void Hide()
    {
        if (!_container.Hidden)
        {
            _container.Hide();
        }
    }
}
