/*
 * Moves the object back and forth between two anchors when offline or on a non-server instance.
 * Each leg snaps to its start anchor and tweens to the other anchor over _duration, eased by the
 * curve. It then waits _waitDuration and runs the opposite leg, without end.
 */
using DG.Tweening;
using System.Collections;
using UnityEngine;

public class MovingPlatform : MonoBehaviour
{
    [SerializeField] private Transform _a;
    [SerializeField] private Transform _b;
    [SnapRange(0.1f, 10, 0.1f)]
    [SerializeField] private float _duration;
    [SnapRange(0.1f, 10, 0.1f)]
    [SerializeField] private float _waitDuration;
    [SerializeField] private AnimationCurve _curve;

    private TweenParams _tweenParams;

    private void Awake()
    {
        // Built in Awake so the params exist before Start begins the first leg.
        UpdateTweenParams();
    }

    private void Start()
    {
        if (Utils.IsOffline || Utils.IsNotServer)
            Transition(toB: true);
    }

    private void Transition(bool toB)
    {
        Transform start, end;

        if (toB)
        {
            start = _a;
            end = _b;
        }
        else
        {
            start = _b;
            end = _a;
        }

        transform.position = start.position;
        transform.DOMove(end.position, _duration).SetAs(_tweenParams)
            .OnComplete(() => { StartCoroutine(TransitionEndRoutine(toB)); });
    }

    private IEnumerator TransitionEndRoutine(bool toB)
    {
        yield return Utils.WaitForSeconds(_waitDuration);

        Transition(!toB);
    }

    private void UpdateTweenParams()
    {
        // Reuses the existing instance, so a later call only replaces the ease.
        if (_tweenParams == null)
            _tweenParams = new TweenParams();

        _tweenParams.SetEase(_curve);
    }
}
