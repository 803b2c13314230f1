// Stand-in for UnityEngine (Unity engine): coroutine handles and yield instructions.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Handles and yield instructions only carry state that EngineHost reads when it runs
    /// coroutines; WaitForSecondsRealtime counts EngineHost's simulated real time rather than the
    /// wall clock, and an AsyncOperation completes on a later Step, with progress held at 0.9 while
    /// allowSceneActivation is false.
    /// </summary>
    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour _owner;
        internal IEnumerator _routine;
        internal string _method;
        internal readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        internal object _wait;
        internal double _resumeAt;
        internal int _yieldFrame;
        internal bool _done;

        internal void Stop()
        {
            _done = true;
            EngineHost._coroutines.Remove(this);
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float _seconds;
        public WaitForSeconds(float seconds) => _seconds = seconds;
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> _predicate;
        public WaitUntil(Func<bool> predicate) => _predicate = predicate;
        public override bool keepWaiting => !_predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> _predicate;
        public WaitWhile(Func<bool> predicate) => _predicate = predicate;
        public override bool keepWaiting => _predicate();
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private double _until = -1;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) => waitTime = time;

        public override bool keepWaiting
        {
            get
            {
                if (_until < 0) _until = EngineHost._realtime + waitTime;
                if (EngineHost._realtime + EngineHost.Eps < _until) return true;
                _until = -1;
                return false;
            }
        }
    }

    public class AsyncOperation : YieldInstruction
    {
        internal Action _action;
        private Action<AsyncOperation> _completed;
        public bool isDone { get; private set; }
        public float progress { get; private set; }
        public bool allowSceneActivation { get; set; } = true;

        public event Action<AsyncOperation> completed
        {
            add { if (isDone) value(this); else _completed += value; }
            remove => _completed -= value;
        }

        internal bool Tick()
        {
            if (!allowSceneActivation)
            {
                progress = 0.9f;
                return false;
            }
            _action?.Invoke();
            progress = 1f;
            isDone = true;
            _completed?.Invoke(this);
            return true;
        }
    }
}
