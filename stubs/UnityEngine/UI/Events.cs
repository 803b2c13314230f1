// Stand-in for UnityEngine.Events (Unity engine): UnityEvent / UnityAction with runtime listeners.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);
    public delegate void UnityAction<T0, T1, T2, T3>(T0 arg0, T1 arg1, T2 arg2, T3 arg3);

    [Serializable]
    public abstract class UnityEventBase
    {
        private readonly List<Delegate> _calls = new List<Delegate>();

        protected void Add(Delegate call) => _calls.Add(call);

        protected void Remove(Delegate call) => _calls.RemoveAll(c => c.Equals(call));

        protected Delegate[] Calls => _calls.ToArray();

        public void RemoveAllListeners() => _calls.Clear();

        // Listeners set in the editor: kept by Instantiate, which points them at the copy.
        [Serializable]
        public class PersistentCall
        {
            public Object Target;
            public string MethodName;
        }

        private List<PersistentCall> _persistentCalls = new List<PersistentCall>();

        // Host-facing: a listener as the editor sets it (target object and public method name).
        public void AddPersistentListener(Object target, string methodName) =>
            _persistentCalls.Add(new PersistentCall { Target = target, MethodName = methodName });

        protected void InvokePersistent(params object[] args)
        {
            foreach (var call in _persistentCalls.ToArray())
            {
                if (call.Target == null) continue;
                // Methods are matched only by name and argument count, and the first such match is
                // used, rather than by the argument types stored as in Unity.
                foreach (var method in call.Target.GetType().GetMethods())
                    if (method.Name == call.MethodName && method.GetParameters().Length == args.Length)
                    {
                        method.Invoke(call.Target, args);
                        break;
                    }
            }
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => Add(call);
        public void RemoveListener(UnityAction call) => Remove(call);

        public void Invoke()
        {
            foreach (UnityAction c in Calls)
            {
                c();
            }
            // Runtime listeners run before the editor-set ones here; Unity runs the persistent
            // calls first.
            InvokePersistent();
        }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => Add(call);
        public void RemoveListener(UnityAction<T0> call) => Remove(call);

        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> c in Calls)
            {
                c(arg0);
            }
            InvokePersistent(arg0);
        }
    }
}
