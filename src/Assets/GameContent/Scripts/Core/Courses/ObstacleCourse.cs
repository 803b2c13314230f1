/*
 * Times a run through an obstacle course and scores it. Events from the enter and exit volumes
 * start and stop a run. While a run is active, Update adds up time and the public hit and shot
 * callbacks count. On a finishing exit it writes time, missed targets and accuracy into the text
 * views, records the time, and raises the finish event and possibly the reward event. Every exit
 * then clears the counters and the targets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

public class ObstacleCourse : MonoBehaviour
{
    /// <summary>
    /// Both exit events feed the same handler, and its flag says whether the exit is a finish.
    /// Leaving through either volume ends an active run.
    /// </summary>
    [SerializeField] CourseTrigger _enter;
    [SerializeField] CourseTrigger _exit;

    [SerializeField] Transform _targetsContainer;

    [SerializeField] TMP_Text _timeView;
    [SerializeField] TMP_Text _targetsView;
    [SerializeField] TMP_Text _accuracyView;

    [SerializeField] float _rewardTime;

    public UnityEvent CourseStarted;
    public UnityEvent CourseFinished;
    public UnityEvent RewardAchieved;

    private string _logStart = "[ObstacleCourse]";

    private bool _active;

    private float _curTime;
    private int _targetsHit;
    private int _markerShots;
    
    private List<float> _results = new();
    private List<CourseHitTarget> _hitTargets = new();

    private string _timeViewStart;
    private string _targetsViewStart;
    private string _accuracyViewStart;

    void Awake()
    {
        _enter.EnterHappened += OnEnterHappened;
        _enter.ExitHappened += OnExitHappened;

        _exit.ExitHappened += OnExitHappened;

        // Targets are collected once, so the missed count assumes the container's children are the
        // same as at Awake.
        _hitTargets = _targetsContainer.GetComponentsInChildren<CourseHitTarget>().ToList();

        // The label texts set in the editor are kept as prefixes, so each result shows as "label:
        // value" and the label does not repeat on later runs.
        _timeViewStart = _timeView.text;
        _targetsViewStart = _targetsView.text;
        _accuracyViewStart = _accuracyView.text;
    }

    void OnDestroy()
    {
        if (_enter != null)
        {
            _enter.EnterHappened -= OnEnterHappened;
            _enter.ExitHappened -= OnExitHappened;
        }

        if (_exit != null)
        {
            _exit.ExitHappened -= OnExitHappened;
        }
    }

    private void OnEnterHappened()
    {
        // An enter during an active run is ignored, so walking back through the start volume does
        // not restart the timer.
        if (_active)
        {
            return;
        }

        Logger.Log($"{_logStart} Start happened!");

        ResetValues();

        _active = true;

        CourseStarted?.Invoke();
    }

    private void OnExitHappened(bool isFinish)
    {
        if (!_active)
        {
            return;
        }

        Logger.Log($"{_logStart} Exit happened!");

        _active = false;

        if (isFinish)
        {
            Logger.Log($"{_logStart} Course is Finished!");
            Logger.Log($"{_logStart} Targets hit: {_targetsHit}; Marker shots: {_markerShots}");

            _timeView.text = $"{_timeViewStart}: {_curTime:0.00}";

            // Missed is all targets minus hits. Having more hits than targets throws instead of
            // showing a negative count.
            int missed = _hitTargets.Count - _targetsHit;

            if (missed < 0)
            {
                throw new ArgumentOutOfRangeException("targetsMissed", "Targets count cannot be less than targets hit!");
            }

            _targetsView.text = $"{_targetsViewStart}: {missed}";

            // Accuracy is hits over shots as a percentage: 8 hits from 10 shots gives 0.8, then
            // 80, shown as "80%".
            float accuracy = _targetsHit / (float)_markerShots;
            accuracy *= 100;

            _accuracyView.text = $"{_accuracyViewStart}: {accuracy:0}%";

            _results.Add(_curTime);

            CourseFinished?.Invoke();

            // The reward needs every target hit, at least 100 percent accuracy and a time at or
            // under the reward time. For example, 10 of 10 targets in 10 shots at 42.5 s with a 45
            // s reward time qualifies.
            if (missed == 0 && accuracy >= 100 && _curTime <= _rewardTime)
            {
                RewardAchieved?.Invoke();
            }
        }

        // Reset runs on finishing and non-finishing exits alike, so an aborted run leaves no
        // partial counts for the next start.
        ResetValues();
    }

    private void ResetValues()
    {
        Logger.Log($"{_logStart} All values are reset!");

        _curTime = 0;
        _targetsHit = 0;
        _markerShots = 0;

        foreach (CourseHitTarget item in _hitTargets)
        {
            item.ResetValues();
        }
    }

    // Update is called once per frame
    void Update()
    {
        if (!_active)
        {
            return;
        }

        _curTime += Time.deltaTime;
    }

    public void OnTargetHit()
    {
        if (!_active)
        {
            return;
        }

        _targetsHit++;
    }

    public void OnMarkerShot()
    {
        if (!_active)
        {
            return;
        }

        _markerShots++;
    }
}
