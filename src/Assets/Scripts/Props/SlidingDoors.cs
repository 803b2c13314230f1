/*
 * Slides two door leaves apart along local X with DOTween when a collider carrying a RootCollider
 * enters the trigger, and slides them back on exit. Doors react only after OnLoginFinished has
 * seen a non-anonymous user. That happens in Awake if the user is already logged in; otherwise
 * some other caller must invoke the public method.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;

public class SlidingDoors : MonoBehaviour
{
    [SerializeField] private Transform _left;
    [SerializeField] private Transform _right;
    [SerializeField] private float _targetDeltaX;
    [SerializeField] private float _duration;
    [SerializeField] private AnimationCurve _curve;

    private TweenParams _tweenParams;
    /// <summary>
    /// Set once by a non-anonymous login and never cleared here, so the doors keep reacting after
    /// that.
    /// </summary>
    private bool _shouldOpen;

    public UnityEvent OpenStarted;
    public UnityEvent CloseStarted;
    
    private void Awake()
    {
        UpdateTweenParams();
        if (Auth.ExistsAndLoggedIn)
        {
            OnLoginFinished();
        }
    }

    #region Auth

    public void OnLoginFinished()
    {
        var userInfo = Auth.Instance.UserInfo;
        if (userInfo.is_anonymous == false)
        {
            _shouldOpen = true;
        }
    }

    #endregion
    
    private void UpdateTweenParams()
    {
        // Reuses one TweenParams instance so both leaves and every later tween share the same
        // easing curve.
        _tweenParams ??= new TweenParams();
        _tweenParams.SetEase(_curve);
    }
    
    private void OnTriggerEnter(Collider other)
    {
        if (!_shouldOpen)
        {
            return;
        }
        if (other.TryGetComponent(out RootCollider _))
        {
            // Targets are absolute local positions: with _targetDeltaX 0.8 the leaves go to -0.8
            // and +0.8, a 1.6 gap.
            _left.DOLocalMoveX(-_targetDeltaX, _duration).SetAs(_tweenParams);
            _right.DOLocalMoveX(_targetDeltaX, _duration).SetAs(_tweenParams);
            
            OpenStarted?.Invoke();
        }
    }
    
    private void OnTriggerExit(Collider other)
    {
        if (!_shouldOpen)
        {
            return;
        }
        if (other.TryGetComponent(out RootCollider _))
        {
            // Closing always returns to local x 0, so the leaves must rest at x 0 in their closed
            // pose.
            _left.DOLocalMoveX(0, _duration).SetAs(_tweenParams);
            _right.DOLocalMoveX(0, _duration).SetAs(_tweenParams);
            
            CloseStarted?.Invoke();
        }
    }
}
