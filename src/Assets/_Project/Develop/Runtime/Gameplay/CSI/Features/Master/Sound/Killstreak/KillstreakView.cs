/*
 * Shows one kill-streak banner at a time. ShowStreak clamps the streak, resets whatever banner was
 * showing, activates the pair whose Streak matches and, on clients, plays the streak sound. Each
 * pair scales its view toward its authored scale and counts time while active through this
 * component's Update. After _lifetime it scales back down to 0.001 and resets itself. All pairs
 * share one TweenParams eased by the inspector curve.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;

public class KillstreakView : MonoBehaviour
{
    [SerializeField]
    private KillstreakInfo _info;
    [SerializeField]
    private List<StreakViewPair> _views = new List<StreakViewPair>();
    [SerializeField]
    private float _lifetime;
    [SerializeField]
    private float _animDuration;
    [SerializeField]
    private AnimationCurve _curve;

    private const string _logStart = "[KillstreakView]";

    private StreakViewPair _lastView;

    private TweenParams _tweenParams;
    private KillstreakAudio _audio;

    private void Start()
    {
        Init();
    }

    private void Init()
    {
        // The tween params must exist before the pairs receive them.
        UpdateTweenParams();

        for (var i = 0; i < _views.Count; i++)
            _views[i].Init(_lifetime, _animDuration, _tweenParams);
    }

    private void Update()
    {
        if (_lastView == null)
            return;

        if (_lastView.Active == false)
            return;

        // Only the most recently shown pair is ticked; earlier ones were reset when replaced.
        _lastView.Update(Time.deltaTime);
    }

    #region Public Methods

    public void ShowStreak(int streak)
    {
        Logger.Log($"{_logStart} [{nameof(ShowStreak)}] streak: {streak}");

        // Streaks above MaxStreak reuse the top banner.
        if (streak > _info.MaxStreak)
            streak = _info.MaxStreak;

        if (_lastView != null)
        {
            // Resetting first kills any running tween and hides the old view before the new one
            // appears.
            _lastView.Reset();
            _lastView = null;
        }

        for (int i = 0; i < _views.Count; i++)
        {
            if (_views[i].Streak == streak)
            {
                _lastView = _views[i];
                break;
            }
        }

        // With no matching pair nothing is shown, but the sound below still plays.
        if (_lastView != null)
            _lastView.Show();

        if (Utils.IsClient)
        {
            if (_audio == null)
                if (ObjectsRegistry.TryGetObjectOfType(typeof(KillstreakAudio), out var instance))
                    _audio = (KillstreakAudio)instance;

            if (_audio != null)
                _audio.Play(streak);
        }
    }

    #endregion

    private void UpdateTweenParams()
    {
        if (_tweenParams == null)
            _tweenParams = new TweenParams();

        _tweenParams.SetEase(_curve);
    }

    [Serializable]
    public class StreakViewPair
    {
        public int Streak;
        public GameObject View;

        private float _startScale;
        private float _endScale;

        private float _animDuration;
        private float _lifetime;

        private Tween _curTween;
        private TweenParams _tweenParams;

        private float _passedTime;

        private bool _active;

        public bool Active => _active;

        public void Init(float lifetime, float animDuration, TweenParams tweenParams)
        {
            _startScale = 0.001f;
            // The authored scale becomes the show target, so Init has to run while the view is at
            // that scale.
            _endScale = View.transform.localScale.x;

            UpdateParams(lifetime, animDuration, tweenParams);
        }

        public void UpdateParams(float lifetime, float animDuration, TweenParams tweenParams)
        {
            _lifetime = lifetime;
            _animDuration = animDuration;

            _tweenParams = tweenParams;
        }

        public void Update(float deltaTime)
        {
            if (_active == false)
                return;

            // The timer starts at Show, so the lifetime includes the grow animation: with lifetime
            // 2 and duration 0.3, the banner reaches full size at 0.3 s and starts shrinking at
            // about 2 s.
            if (_passedTime >= _lifetime)
            {
                _passedTime = 0;
                Hide();
            }
            else
            {
                _passedTime += deltaTime;
            }
        }

        public void Reset()
        {
            _active = false;
            _passedTime = 0;
            _curTween.Kill();
            View.transform.localScale = Vector3.one * _startScale;
            View.SetActive(false);
        }

        private void Hide()
        {
            _active = false;
            // Clearing _active stops further ticks while the shrink runs; Reset then hides the
            // object and restores the start scale.
            _curTween = View.transform.DOScale(_startScale, _animDuration).SetAs(_tweenParams).OnComplete(Reset);
        }

        public void Show()
        {
            _active = true;
            View.SetActive(true);
            _curTween = View.transform.DOScale(_endScale, _animDuration).SetAs(_tweenParams);
        }
    }
}
