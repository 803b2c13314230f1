/*
 * Pops up an XP gain label after a kill or an objective, then hides it after a set lifetime. Show
 * resets state, scales the view up from almost zero and starts the timer that Update advances.
 * Hide scales the view back down, and ResetState then disables the view when that tween completes.
 * Both triggers return early when mode info is present and its UseDeathParticles flag is off.
 */
using DG.Tweening;
using TMPro;
using UnityEngine;

public class XPView : MonoBehaviour
{
    [SerializeField] private PlayerData _data;
    [SerializeField] private GameObject _view;
    [SerializeField] private TMP_Text _xpText;
    [SerializeField] private float _lifetime;
    [SerializeField] private float _animDuration;
    [SerializeField] private AnimationCurve _curve;

    private float _startScale;
    private float _endScale;
    private TweenParams _tweenParams;
    private Tween _curTween;

    private float _passedTime;
    private bool _active;

    private void Start()
    {
        UpdateTweenParams();
        _startScale = 0.001f;
        // The view's authored x scale becomes the shown size, so it should be scaled evenly,
        // because Show applies the value on all axes.
        _endScale = _view.transform.localScale.x;
    }

    public void Update()
    {
        if(!_active) { return; }
        // The timer is cleared before Hide, and Hide clears _active, so Update stops counting
        // until the next Show.
        if(_passedTime >= _lifetime)
        {
            _passedTime = 0;
            Hide();
            return;
        }
        _passedTime += Time.deltaTime;
    }

    private void UpdateTweenParams()
    {
        if (_tweenParams == null)
        {
            _tweenParams = new TweenParams();
        }
        
        _tweenParams.SetEase(_curve);
    }

    public void OnKill()
    {
        // When no master interactor exists, or it has no mode info, the popup still shows.
        if (ClientMasterInteractor.Exists && ClientMasterInteractor.Instance.ModeInfo != null && !ClientMasterInteractor.Instance.ModeInfo.UseDeathParticles)
        {
            return;
        }

        _xpText.text = $"+{_data.LevelsInfo.XPPerKill}";
        Show();
    }

    public void OnObjective()
    {
        if (ClientMasterInteractor.Exists && ClientMasterInteractor.Instance.ModeInfo != null && !ClientMasterInteractor.Instance.ModeInfo.UseDeathParticles)
        {
            return;
        }

        _xpText.text = $"+{_data.LevelsInfo.XPPerObjective}";
        Show();
    }

    private void Show()
    {
        ResetState();
        _active = true;
        _view.SetActive(true);
        _curTween = _view.transform.DOScale(_endScale, _animDuration).SetAs(_tweenParams);
    }

    private void Hide()
    {
        _active = false;
        _curTween = _view.transform.DOScale(_startScale, _animDuration)
            .SetAs(_tweenParams).OnComplete(ResetState);
    }

    private void ResetState()
    {
        _active = false;
        _passedTime = 0;
        // Show calls this first, so a popup already shrinking is stopped before the new one
        // starts.
        _curTween.Kill();
        _view.transform.localScale = Vector3.one * _startScale;
        _view.SetActive(false);
    }
}
