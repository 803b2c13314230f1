// Stand-in for DOTween (DG.Tweening): transform tweens that interpolate on the engine stand-in's clock and complete at their end time.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DG.Tweening
{
    public delegate void TweenCallback();

    /// <summary>
    /// This stub offers only these eases; DOTween's Ease also has the Quart, Quint, Expo, Circ,
    /// Elastic, Back, Bounce and Flash families.
    /// </summary>
    public enum Ease
    {
        Unset,
        Linear,
        InSine,
        OutSine,
        InOutSine,
        InQuad,
        OutQuad,
        InOutQuad,
        InCubic,
        OutCubic,
        InOutCubic
    }

    public class TweenParams
    {
        internal Ease _ease = Ease.Unset;
        internal AnimationCurve _curve;

        public TweenParams SetEase(Ease ease)
        {
            _ease = ease;
            _curve = null;
            return this;
        }

        public TweenParams SetEase(AnimationCurve curve)
        {
            _curve = curve;
            return this;
        }
    }

    public abstract class Tween
    {
        public TweenCallback onComplete;

        internal Ease _ease = Ease.OutQuad;
        internal AnimationCurve _curve;
        internal UnityEngine.Object _target;
        internal float _duration, _elapsed;
        internal bool _started, _killed;
        internal Action _begin;
        internal Action<float> _apply;

        internal void KillTween(bool complete)
        {
            if (_killed)
            {
                return;
            }

            _killed = true;
            DOTween._tweens.Remove(this);
            if (complete)
            {
                Finish();
            }
        }

        internal void Finish()
        {
            Begin();
            _apply(Eased(1f));
            onComplete?.Invoke();
        }

        internal void Begin()
        {
            if (!_started)
            {
                _started = true;
                _begin();
            }
        }

        internal float Eased(float t)
        {
            if (_curve != null)
            {
                // The curve is read at t from 0 to 1 in this stub, while DOTween scales t by the
                // time of the curve's last key, so the two agree only for curves that end at time
                // 1.
                return _curve.Evaluate(t);
            }

            const float halfPi = Mathf.PI / 2f;
            switch (_ease)
            {
                case Ease.Linear: return t;
                case Ease.InSine: return 1f - Mathf.Cos(t * halfPi);
                case Ease.OutSine: return Mathf.Sin(t * halfPi);
                case Ease.InOutSine: return (1f - Mathf.Cos(Mathf.PI * t)) / 2f;
                case Ease.InQuad: return t * t;
                case Ease.InOutQuad: return t < 0.5f ? 2f * t * t : 1f - (2f - 2f * t) * (2f - 2f * t) / 2f;
                case Ease.InCubic: return t * t * t;
                case Ease.OutCubic: return 1f - (1f - t) * (1f - t) * (1f - t);
                case Ease.InOutCubic: return t < 0.5f ? 4f * t * t * t : 1f - (2f - 2f * t) * (2f - 2f * t) * (2f - 2f * t) / 2f;
                default: return t * (2f - t);
            }
        }
    }

    public class Tweener : Tween
    {
    }

    public static class DOTween
    {
        internal static readonly List<Tween> _tweens = new List<Tween>();

        static DOTween()
        {
            EngineHost.OnReset += _tweens.Clear;
        }

        internal static Tweener To(Transform target, float duration, bool snapping, Func<Vector3> getter, Action<Vector3> setter,
            Func<Vector3, Vector3> endFromStart)
        {
            Vector3 start = default, end = default;
            var tween = new Tweener { _target = target, _duration = duration };
            tween._begin = () =>
            {
                start = getter();
                end = endFromStart(start);
            };
            tween._apply = k =>
            {
                var v = start + (end - start) * k;
                setter(snapping ? new Vector3(Mathf.Round(v.x), Mathf.Round(v.y), Mathf.Round(v.z)) : v);
            };
            _tweens.Add(tween);
            EngineHost.OnFrame -= Update;
            EngineHost.OnFrame += Update;
            return tween;
        }

        private static void Update()
        {
            foreach (var tween in _tweens.ToArray())
            {
                if (tween._killed)
                {
                    continue;
                }

                if (tween._target == null)
                {
                    tween.Kill();
                    continue;
                }

                tween.Begin();
                tween._elapsed += Time.deltaTime;
                if (tween._elapsed < tween._duration)
                {
                    tween._apply(tween.Eased(tween._elapsed / tween._duration));
                    continue;
                }

                _tweens.Remove(tween);
                tween._killed = true;
                tween.Finish();
            }
        }
    }

    public static class ShortcutExtensions
    {
        public static Tweener DOMove(this Transform target, Vector3 endValue, float duration, bool snapping = false) =>
            DOTween.To(target, duration, snapping, () => target.position, v => target.position = v, _ => endValue);

        /// <summary>
        /// Here y and z are held at their values from the tween's start and rewritten every frame,
        /// so changes made to them elsewhere while it runs are undone; DOTween's x-constrained
        /// tween writes only x onto the current position.
        /// </summary>
        public static Tweener DOLocalMoveX(this Transform target, float endValue, float duration, bool snapping = false) =>
            DOTween.To(target, duration, snapping, () => target.localPosition, v => target.localPosition = v,
                s => new Vector3(endValue, s.y, s.z));

        public static Tweener DOLocalRotate(this Transform target, Vector3 endValue, float duration) =>
            DOTween.To(target, duration, false, () => target.localEulerAngles, v => target.localEulerAngles = v,
                s => s + new Vector3(Mathf.DeltaAngle(s.x, endValue.x), Mathf.DeltaAngle(s.y, endValue.y), Mathf.DeltaAngle(s.z, endValue.z)));

        public static Tweener DOScale(this Transform target, Vector3 endValue, float duration) =>
            DOTween.To(target, duration, false, () => target.localScale, v => target.localScale = v, _ => endValue);

        public static Tweener DOScale(this Transform target, float endValue, float duration) =>
            target.DOScale(new Vector3(endValue, endValue, endValue), duration);
    }

    // DOTween's TweenExtensions: killing a null tween is a no-op, as in DOTween.
    public static class TweenExtensions
    {
        public static void Kill(this Tween tween, bool complete = false) => tween?.KillTween(complete);
    }

    public static class TweenSettingsExtensions
    {
        public static T SetAs<T>(this T tween, TweenParams tweenParams) where T : Tween
        {
            if (tweenParams._curve != null)
            {
                tween._curve = tweenParams._curve;
            }
            else if (tweenParams._ease != Ease.Unset)
            {
                tween._ease = tweenParams._ease;
                tween._curve = null;
            }

            return tween;
        }

        public static T SetEase<T>(this T tween, AnimationCurve curve) where T : Tween
        {
            tween._curve = curve;
            return tween;
        }

        public static T OnComplete<T>(this T tween, TweenCallback action) where T : Tween
        {
            tween.onComplete = action;
            return tween;
        }
    }
}
