/*
 * Server-side queue that changes players' social rating and dislike counters through XsollaServer
 * user attributes, one request at a time. UpdateRatingServer and ApplyDislikeServer each enqueue a
 * RatingTask. Update starts the task at the head of the queue, waits for its Finished flag, and
 * drops it once it is finished or has run for _taskTimeLimit seconds. Each task reads an
 * attribute, computes the new value, and calls Finish from the save callback or from any path that
 * skips the write.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using UnityEngine;

using MasterServerToolkit.MasterServer;

public class SocialRating : MonoBehaviour
{
    public SocialRatingInfo SRI => _sri;

    [SerializeField] private SocialRatingInfo _sri;
    [SerializeField] private float _taskTimeLimit;

    private const string _logStart = "[SocialRating]";
    private readonly Queue<RatingTask> _actionQueue = new Queue<RatingTask>();

    /// <summary>
    /// Does at most one step per frame, and the frame in which a task starts is not counted. After
    /// that, PassedTime grows by deltaTime until the task is Finished or reaches the limit. A
    /// dropped task may still complete its remote calls later, but it no longer blocks the queue.
    /// </summary>
    private void Update()
    {
        if (_actionQueue.Count == 0)
            return;

        RatingTask task = _actionQueue.Peek();
        if(!task.Started)
        {
            task.Run();
            return;
        }

        if (task.Finished)
        {
            _actionQueue.Dequeue();
            return;;
        }

        if(task.PassedTime >= _taskTimeLimit)
        {
            _actionQueue.Dequeue();
            return;
        }
        task.PassedTime += Time.deltaTime;
    }

    public void UpdateRatingServer(NetworkPlayer target, int diff)
    {
        if (Utils.IsNotServer)
            return;
        var task = new RatingTask(this, target: target, diff: diff, updateAction: true);
        _actionQueue.Enqueue(task);
    }

    public void ApplyDislikeServer(NetworkPlayer caller, NetworkPlayer target)
    {
        if (Utils.IsNotServer)
            return;
        var task = new RatingTask(this, caller: caller, target: target);
        _actionQueue.Enqueue(task);
    }
    /// <summary>
    /// One queued rating change: an update task adds _diff to _target's rating, and any other task
    /// is a dislike from _caller on _target. Started, Finished and PassedTime are the state the
    /// owning queue polls.
    /// </summary>
    public class RatingTask
    {
        public bool Started;
        public bool Finished;
        public float PassedTime;
        private readonly SocialRating _source;
        private readonly bool _updateAction;
        private readonly NetworkPlayer _caller;
        private readonly NetworkPlayer _target;
        private readonly int _diff;

        public RatingTask(SocialRating source, NetworkPlayer caller = null, NetworkPlayer target = null, int diff = 0, bool updateAction = false)
        {
            _source = source;
            _caller = caller;
            _target = target;
            _diff = diff;
            _updateAction = updateAction;
        }

        public void Run()
        {
            Started = true;
            if (_updateAction)
            {
                // Finish is handed down so that the remote callbacks, not Run, decide when the
                // task is done.
                UpdateRating(_target, _diff, new Action(Finish));
            }
            else
            {
                ApplyDislike(_caller, _target, new Action(Finish));
            }
        }

        private void Finish()
        {
            Finished = true;
        }

        /// <summary>
        /// Reads SocialRating, adds diff, clamps the result through SocialRatingInfo and saves it.
        /// onFinish runs when the save completes, or at once on a skip. Example: a stored "50" with
        /// diff -1 and a 0 to 100 range gives 49, while a stored "0" with diff -1 stays at 0.
        /// </summary>
        private void UpdateRating(NetworkPlayer target, int diff, Action onFinish)
        {
            if (target == null)
            {
                Logger.Log($"{_logStart} [{nameof(UpdateRating)}] target is null! Skipping");
                onFinish?.Invoke();
                return;
            }
            Logger.Log($"{_logStart} [{nameof(UpdateRating)}] Player {target.NetworkNickname.Value}");
            var xsollaId = target.NetworkXsollaID.Value.ToString();
            XsollaServer.GetUserAttribute(xsollaId, "SocialRating", false,
                (rating) =>
                        {
                            if(target != null)
                            {
                                Logger.Log($"{_logStart} Player {target.NetworkNickname.Value}");
                            }
                            Logger.Log($"{_logStart} SocialRating is {rating}");
                            // A value that does not parse leaves outRating at 0, so the new rating
                            // is built from 0 rather than from the default.
                            int.TryParse(rating, NumberStyles.Number, CultureInfo.InvariantCulture.NumberFormat, out int outRating);
                            int newRating = _source.SRI.Clamp(outRating + diff);
                            XsollaServer.SaveUserAttribute(xsollaId, "SocialRating", newRating.ToString(CultureInfo.InvariantCulture.NumberFormat),
                                onSaveComplete: null,
                                onFinish: onFinish);
                        },
                onNotFound: () =>
                            {
                                if(target != null)
                                {
                                    Logger.Log($"{_logStart} Player {target.NetworkNickname.Value}");
                                }
                                Logger.Log($"{_logStart} SocialRating is undefined. Default rating will be used");
                                // A player with no stored rating starts from DefaultRating before
                                // diff is applied.
                                int defaultRating = _source.SRI.Clamp(_source.SRI.DefaultRating + diff);
                                XsollaServer.SaveUserAttribute(xsollaId, "SocialRating", defaultRating.ToString(CultureInfo.InvariantCulture.NumberFormat),
                                    onSaveComplete: null,
                                    onFinish: onFinish);
                            },
                onLoadingFail: () =>
                            {
                                if(target != null)
                                {
                                    Logger.Log($"{_logStart} Player {target.NetworkNickname.Value}");
                                }
                                Logger.Log($"{_logStart} SocialRating wasn't loaded. Skipping");
                                onFinish?.Invoke();
                            });
        }

        /// <summary>
        /// Every dislike takes 1 from the target. Once the caller has used FreeDislikesPerDay
        /// dislikes, the caller also loses 1 instead of having the counter raised. Example with 3
        /// free dislikes: a stored "2" is saved as "3" and only the target loses rating, while a
        /// stored "3" costs the caller 1 and leaves the counter at 3.
        /// </summary>
        private void ApplyDislike(NetworkPlayer caller, NetworkPlayer target, Action onFinish)
        {
            if (caller == null)
            {
                Logger.Log($"{_logStart} [{nameof(ApplyDislike)}] caller is null! Skipping");
                onFinish?.Invoke();
                return;
            }
            if (target == null)
            {
                Logger.Log($"{_logStart} [{nameof(ApplyDislike)}] target is null! Skipping");
                onFinish?.Invoke();
                return;
            }
            Logger.Log($"{_logStart} [{nameof(ApplyDislike)}] Caller {caller.NetworkNickname.Value}; Target: {target.NetworkNickname.Value}");
            var callerId = caller.NetworkXsollaID.Value.ToString();
            XsollaServer.GetUserAttribute(callerId, "DislikesUsed", false,
                onAttributeFound: (dislikes) =>
                {
                    // Caller and target are checked again inside the callback; if either is null
                    // by then, nothing is written and the task finishes.
                    if (caller != null && target != null)
                    {
                        Logger.Log($"{_logStart} Caller {caller.NetworkNickname.Value} {"DislikesUsed"} is {dislikes}");
                        int.TryParse(dislikes, NumberStyles.Number, CultureInfo.InvariantCulture.NumberFormat, out int outDislikes);
                        if (outDislikes >= _source.SRI.FreeDislikesPerDay)
                        {
                            // Passed null, so the task waits only for the target's rating save
                            // below, not for the caller's.
                            UpdateRating(caller, diff: -1, null);
                        }
                        else
                        {
                            outDislikes += 1;
                            XsollaServer.SaveUserAttribute(callerId, "DislikesUsed", outDislikes.ToString(CultureInfo.InvariantCulture.NumberFormat),
                            onSaveComplete: null,
                            onFinish: null);
                        }
                        UpdateRating(target, diff: -1, onFinish);
                    }
                    else
                    {
                        onFinish?.Invoke();
                    }
                },
                onNotFound: () =>
                {
                    if (caller != null && target != null)
                    {
                        Logger.Log($"{_logStart} Caller {caller.NetworkNickname.Value} {"DislikesUsed"} is undefined. 0 will be used");
                        // A caller with no counter yet gets a plain target penalty and a counter
                        // of 1.
                        UpdateRating(target, diff: -1, onFinish);
                        XsollaServer.SaveUserAttribute(callerId, "DislikesUsed", 1.ToString(CultureInfo.InvariantCulture.NumberFormat),
                        onSaveComplete: null,
                        onFinish: null);
                    }
                    else
                    {
                        onFinish?.Invoke();
                    }

                },
                onLoadingFail: () =>
                {
                    if(caller != null)
                    {
                        Logger.Log($"{_logStart} Player {caller.NetworkNickname.Value}");
                    }
                    Logger.Log($"{_logStart} DislikesUsed wasn't loaded. Skipping");
                    onFinish?.Invoke();
                }
                );
        }
    }
}
