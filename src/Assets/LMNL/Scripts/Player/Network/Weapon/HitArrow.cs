/*
 * Arrow that, after Init, turns toward a fixed point each frame, takes its scale from a curve
 * stretched to showDuration, then announces its removal and destroys itself.
 */
using UnityEngine;
using UnityEngine.Events;

public class HitArrow : MonoBehaviour
{
    [SerializeField] private AnimationCurve _animationCurve;
    [SerializeField] private float _scaleCoef = 0.1f;

    private float _showDuration;
    private float _passedTime;
    private Vector3 _lookTarget;
    private bool _active;

    public event UnityAction<HitArrow> OnArrowDestroying;

    public void Init(Vector3 lookTarget, float showDuration)
    {
        _lookTarget = lookTarget;
        _showDuration = showDuration;
        // Starts invisible; Update then sets the scale from the curve.
        transform.localScale = Vector3.zero;
        _animationCurve = Utils.ScaleCurve(_animationCurve, _showDuration, _scaleCoef);
        _active = true;
    }

    private void Update()
    {
        // Does nothing until Init has run.
        if (!_active)
        {
            return;
        }

        transform.LookAt(_lookTarget);
        transform.localScale = Vector3.one * _animationCurve.Evaluate(_passedTime);

        if (_passedTime >= _showDuration)
        {
            Hide();
        }

        _passedTime += Time.deltaTime;
    }

    private void Hide()
    {
        // Listeners hear this before destruction so they can drop their reference.
        OnArrowDestroying?.Invoke(this);
        _active = false;
        Destroy(gameObject);
    }
}
