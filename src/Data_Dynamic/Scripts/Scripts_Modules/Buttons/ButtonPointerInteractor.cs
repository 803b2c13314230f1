/*
 * Animates an element's scale with DOTween as pointer events arrive. Hover grows it to _hoverScale
 * times the scale captured in Awake, and press shrinks it to _pressedScale times that scale. Exit
 * returns it to that scale, and release tweens back to hover size before raising ButtonPressed and
 * ButtonClicked. All tweens share one TweenParams, whose ease comes from either the curve or the
 * Ease value.
 */
using DG.Tweening;
using NaughtyAttributes;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

public class ButtonPointerInteractor : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler
{
    [SerializeField] private Ease _animEase;
    [SerializeField] private bool _useAnimCurve;
    [SerializeField, ShowIf(nameof(_useAnimCurve), false)] private AnimationCurve _animCurve;
    [SerializeField, SnapRange(0.1f, 2.0f, 0.05f)] private float _hoverScale;
    [SerializeField, SnapRange(0.1f, 1.0f, 0.05f)] private float _pressedScale;

    [SerializeField] private float _hoverAnimTime = 0.25f;
    [SerializeField] private float _pressAnimTime = 0.15f;
    private TweenParams _tweenParams;
    private Vector3 _startScale;

    public event UnityAction<GameObject> ButtonPressed;
    public UnityEvent ButtonClicked;

    private void Awake()
    {
        UpdateTweenParams();
        // Captured once, so every target scale is relative to the scale at Awake rather than to
        // the scale a tween has currently reached.
        _startScale = transform.localScale;
    }

    private void UpdateTweenParams()
    {
        if (_tweenParams == null)
        {
            _tweenParams = new TweenParams();
        }
        if (_useAnimCurve)
        {
            _tweenParams.SetEase(_animCurve);
        }
        else
        {
            _tweenParams.SetEase(_animEase);
        }
    }
    public virtual void OnPointerEnter(PointerEventData eventData)
    {
        transform.DOScale(CalculateScale(true), _hoverAnimTime).SetAs(_tweenParams);
    }
    public virtual void OnPointerExit(PointerEventData eventData)
    {
        transform.DOScale(_startScale, _hoverAnimTime).SetAs(_tweenParams);
    }
    public virtual void OnPointerDown(PointerEventData eventData)
    {
        transform.DOScale(CalculateScale(false), _pressAnimTime).SetAs(_tweenParams);
    }

    public virtual void OnPointerUp(PointerEventData eventData)
    {
        // The events fire in onComplete, after the hover tween finishes (_hoverAnimTime, 0.25 s by
        // default), not at the moment of release.
        transform.DOScale(CalculateScale(true), _hoverAnimTime).SetAs(_tweenParams).onComplete += delegate ()
        {
            ButtonPressed?.Invoke(gameObject);
            ButtonClicked?.Invoke();
        };
    }

    private Vector3 CalculateScale(bool hover)
    {
        // Example: a start scale of 1 with hover 1.2 gives 1.2, and with pressed 0.9 gives 0.9.
        return _startScale * (hover ? _hoverScale : _pressedScale);
    }
}
