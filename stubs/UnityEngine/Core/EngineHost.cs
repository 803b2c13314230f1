// Stand-in for the Unity engine's player loop: the host's API (frames on a simulated clock), lifecycle, coroutines, Instantiate.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.SceneManagement;
#pragma warning disable SYSLIB0050

namespace UnityEngine
{
    /// <summary>
    /// Drives every stub object on a simulated clock in place of Unity's player loop. Nothing runs
    /// by itself: each Step is one frame that completes queued async operations, raises OnFrame,
    /// calls Start on newly enabled components, catches up FixedUpdate in fixedDeltaTime steps,
    /// then runs Update, due coroutines and Invoke calls, LateUpdate, BeforeRender, end-of-frame
    /// coroutines and due delayed destroys. Messages such as Awake or Update are found by name
    /// through reflection and cached per type, and an exception from one is logged so the frame
    /// goes on. Build and Clone hold back Awake and OnEnable until the whole hierarchy exists, and
    /// Reset clears all shared static state between runs.
    /// </summary>
    public static class EngineHost
    {
        internal const double Eps = 1e-5;
        private const BindingFlags All = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        internal static readonly List<Object> _objects = new List<Object>();
        internal static readonly List<Component> _components = new List<Component>();
        internal static readonly List<Coroutine> _coroutines = new List<Coroutine>();
        internal static readonly List<Invocation> _invokes = new List<Invocation>();
        internal static readonly List<(Object Obj, double At)> _pendingDestroy = new List<(Object, double)>();
        private static readonly List<AsyncOperation> _ops = new List<AsyncOperation>();
        private static readonly Dictionary<(Type, string, Type, bool), MethodInfo> _methods = new Dictionary<(Type, string, Type, bool), MethodInfo>();
        internal static double _time, _fixedTime, _realtime;
        internal static float _deltaTime, _unscaledDeltaTime;
        internal static int _frame;
        internal static bool _inFixed;
        private static int _deferring;

        internal sealed class Invocation
        {
            public MonoBehaviour Owner;
            public string Method;
            public double At;
            public float Rate;
        }

        public static event Action OnFrame;
        public static event Action OnReset;
        internal static bool Deferring => _deferring > 0;

        public static void Reset()
        {
            for (int pass = 0; pass < 3; pass++) // again for what OnDestroy calls made (a self-creating singleton)
                foreach (var o in _objects.ToArray())
                    if (o is ScriptableObject || (o is GameObject g && g.transform.parent == null)) DestroyNow(o);
            _objects.Clear();
            _components.Clear();
            _coroutines.Clear();
            _invokes.Clear();
            _pendingDestroy.Clear();
            _ops.Clear();
            PlayerPrefs._values.Clear();
            Resources._assets.Clear();
            Application.Reset();
            SceneManager.Reset();
            _time = _fixedTime = _realtime = 0;
            _deltaTime = _unscaledDeltaTime = 0;
            _frame = _deferring = 0;
            _inFixed = false;
            Time.timeScale = 1f;
            Time.fixedDeltaTime = 0.02f;
            Object._nextId = 0;
            OnFrame = null;
            OnReset?.Invoke();
        }

        public static void RegisterScene(string name, Action build) => SceneManager._registry.Add((name, build));
        public static GameObject CreatePrefab(string name) => new GameObject(name) { _prefab = true, _scene = -2 };
        public static void RegisterResource(string path, Object asset) => Resources._assets[path] = asset;

        public static void Build(Action build)
        {
            _deferring++;
            try
            {
                build?.Invoke();
            }
            finally
            {
                _deferring--;
            }
            if (_deferring == 0)
                foreach (var g in SceneManager._loaded.Append(SceneManager._ddol).SelectMany(SceneManager.Roots).ToArray())
                    if (g.activeInHierarchy) SetTreeActive(g, true);
        }

        public static void Step(float deltaTime = 0.02f)
        {
            _frame++;
            _unscaledDeltaTime = deltaTime;
            _deltaTime = deltaTime * Time.timeScale;
            _time += _deltaTime;
            _realtime += deltaTime;
            foreach (var op in _ops.ToArray())
                if (op.Tick()) _ops.Remove(op);
            OnFrame?.Invoke();
            for (var again = true; again;)
            {
                again = false;
                foreach (var c in _components.ToArray())
                    if (c._onEnabled && !c._started && !c._destroyed)
                    {
                        c._started = again = true;
                        Call(c, "Start");
                    }
            }
            while (Time.fixedDeltaTime > 0 && _fixedTime + Time.fixedDeltaTime <= _time + Eps)
            {
                _fixedTime += Time.fixedDeltaTime;
                _inFixed = true;
                Phase("FixedUpdate");
                RunCoroutines(1);
                _inFixed = false;
            }
            Phase("Update");
            RunCoroutines(0);
            foreach (var i in _invokes.ToArray())
                while (_invokes.Contains(i) && _time + Eps >= i.At)
                {
                    if (i.Rate > 0) i.At += i.Rate;
                    else _invokes.Remove(i);
                    if (!Call(i.Owner, i.Method)) Debug.LogError("Trying to Invoke method: " + i.Owner.GetType().Name + "." + i.Method + " couldn't be called.");
                }
            Phase("LateUpdate");
            Application.RaiseBeforeRender();
            RunCoroutines(2);
            foreach (var p in _pendingDestroy.ToArray())
                if (_time + Eps >= p.At)
                {
                    _pendingDestroy.Remove(p);
                    DestroyNow(p.Obj);
                }
        }

        public static void Run(float seconds, float deltaTime = 0.02f)
        {
            // Run and RunUntil count unscaled time, so they still advance with Time.timeScale at
            // 0; Run(1) with the default 0.02 step makes 50 Steps, reaching about 0.99999998,
            // which without Eps would still be below 1 and cause a 51st.
            for (var end = _realtime + seconds - Eps; _realtime < end;) Step(deltaTime);
        }

        public static bool RunUntil(Func<bool> done, float maxSeconds, float deltaTime = 0.02f)
        {
            for (var end = _realtime + maxSeconds - Eps; !done() && _realtime < end;) Step(deltaTime);
            return done();
        }

        private static void Phase(string name)
        {
            foreach (var c in _components.ToArray())
                if (c._onEnabled && c._started && !c._destroyed) Call(c, name);
        }

        internal static AsyncOperation Queue(Action action)
        {
            var op = new AsyncOperation { _action = action };
            _ops.Add(op);
            return op;
        }

        internal static MethodInfo FindMethod(Type type, string name, object arg, bool allowArg)
        {
            var key = (type, name, arg?.GetType(), allowArg);
            if (_methods.TryGetValue(key, out var best)) return best;
            for (var t = type; t != null && best == null; t = t.BaseType)
            {
                var score = 0;
                foreach (var m in t.GetMethods(All))
                {
                    if (m.Name != name || m.IsGenericMethodDefinition) continue;
                    var ps = m.GetParameters();
                    var s = ps.Length == 0 ? (arg == null ? 3 : 2)
                        : ps.Length == 1 && allowArg && (arg == null ? !ps[0].ParameterType.IsValueType : ps[0].ParameterType.IsInstanceOfType(arg)) ? (arg == null ? 1 : 3) : 0;
                    if (s > score)
                    {
                        best = m;
                        score = s;
                    }
                }
            }
            return _methods[key] = best;
        }

        internal static bool Call(object target, string name, object arg = null, bool allowArg = false)
        {
            var m = FindMethod(target.GetType(), name, arg, allowArg);
            if (m == null) return false;
            try
            {
                var r = m.Invoke(target, BindingFlags.DoNotWrapExceptions, null, m.GetParameters().Length == 0 ? null : new[] { arg }, null);
                if (r is IEnumerator e && target is MonoBehaviour mb) StartCoroutine(mb, e, name);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            return true;
        }

        internal static void Activate(Component c)
        {
            if (c._destroyed || !c._gameObject.activeInHierarchy) return;
            if (!c._awoken)
            {
                c._awoken = true;
                Call(c, "Awake");
            }
            if (!c._onEnabled && !c._destroyed && (!(c is Behaviour b) || b._enabled) && c._gameObject.activeInHierarchy)
            {
                c._onEnabled = true;
                Call(c, "OnEnable");
            }
        }

        internal static void Deactivate(Component c, bool stopCoroutines)
        {
            if (c._onEnabled)
            {
                c._onEnabled = false;
                Call(c, "OnDisable");
            }
            if (stopCoroutines && c is MonoBehaviour m) StopCoroutines(m, _ => true);
        }

        internal static void SetTreeActive(GameObject go, bool active)
        {
            if (active && Deferring) return;
            foreach (var c in go._components.ToArray())
                if (active) Activate(c);
                else Deactivate(c, true);
            foreach (var t in go.transform._children.ToArray())
                if (t.gameObject._activeSelf && !t._destroyed) SetTreeActive(t.gameObject, active);
        }

        internal static void RegisterAsset(ScriptableObject so)
        {
            _objects.Add(so);
            Call(so, "Awake");
            Call(so, "OnEnable");
        }

        internal static void DestroyNow(Object o)
        {
            if (!o) return;
            switch (o)
            {
                case GameObject g:
                    var tree = g.Tree(true).ToArray();
                    if (g.activeInHierarchy) SetTreeActive(g, false);
                    foreach (var c in tree.SelectMany(x => x._components).ToArray())
                        if (c._awoken && !c._destroyed) Call(c, "OnDestroy");
                    foreach (var x in tree)
                    {
                        x._destroyed = true;
                        _objects.Remove(x);
                        foreach (var c in x._components) Kill(c);
                    }
                    g.transform._parent?._children.Remove(g.transform);
                    break;
                case Transform _:
                    Debug.LogError("Destroying the transform component is not permitted.");
                    break;
                case Component c:
                    Deactivate(c, true);
                    if (c._awoken) Call(c, "OnDestroy");
                    Kill(c);
                    c._gameObject._components.Remove(c);
                    break;
                default:
                    Call(o, "OnDisable");
                    Call(o, "OnDestroy");
                    o._destroyed = true;
                    _objects.Remove(o);
                    break;
            }
        }

        private static void Kill(Component c)
        {
            c._destroyed = true;
            c._onEnabled = false;
            _components.Remove(c);
            _invokes.RemoveAll(i => i.Owner == (object)c);
            if (c is MonoBehaviour m) StopCoroutines(m, _ => true);
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine, string method)
        {
            if (!owner._gameObject.activeInHierarchy || owner._destroyed)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + owner.name + "' is inactive!");
                return null;
            }
            var co = new Coroutine { _owner = owner, _routine = routine, _method = method };
            co._stack.Push(routine);
            _coroutines.Add(co);
            Advance(co);
            return co;
        }

        internal static void StopCoroutines(MonoBehaviour owner, Func<Coroutine, bool> match)
        {
            foreach (var co in _coroutines.ToArray())
                if (co._owner == (object)owner && match(co)) co.Stop();
        }

        private static void Advance(Coroutine co)
        {
            while (!co._done)
            {
                if (co._stack.Count == 0)
                {
                    co.Stop();
                    foreach (var w in _coroutines.ToArray())
                        if (w._wait == co && !w._done) Advance(w);
                    return;
                }
                var e = co._stack.Peek();
                bool moved;
                try
                {
                    moved = e.MoveNext();
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                    co.Stop();
                    return;
                }
                if (co._done) return;
                if (!moved)
                {
                    co._stack.Pop();
                    continue;
                }
                var y = e.Current;
                if (y is IEnumerator n)
                {
                    co._stack.Push(n);
                    continue;
                }
                if (y is Coroutine c && c._done) continue;
                co._wait = y;
                co._yieldFrame = _frame;
                if (y is WaitForSeconds s) co._resumeAt = _time + s._seconds;
                return;
            }
        }

        private static void RunCoroutines(int phase)
        {
            foreach (var co in _coroutines.ToArray())
                if (!co._done && Ready(co, phase)) Advance(co);
        }

        private static bool Ready(Coroutine co, int phase) => co._wait switch
        {
            WaitForFixedUpdate _ => phase == 1,
            WaitForEndOfFrame _ => phase == 2,
            _ when phase != 0 => false,
            Coroutine c => c._done,
            AsyncOperation op => op.isDone,
            WaitForSeconds _ => _time + Eps >= co._resumeAt && _frame > co._yieldFrame,
            _ => _frame > co._yieldFrame,
        };

        internal static T Clone<T>(T original, Transform parent, bool worldStays, Vector3? position, Quaternion? rotation) where T : Object
        {
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            if (original is ScriptableObject so)
            {
                var copy = (ScriptableObject)Activator.CreateInstance(so.GetType(), true);
                CopyFields(so, copy, map, 0);
                copy.name = so.name + "(Clone)";
                RegisterAsset(copy);
                return (T)(Object)copy;
            }
            var src = original as GameObject ?? ((Component)(Object)original).gameObject;
            GameObject root;
            _deferring++;
            try
            {
                root = CloneTree(src, map);
                root.name = src.name + "(Clone)";
                root.transform.localPosition = src.transform.position;
                root.transform.localRotation = src.transform.rotation;
                root.transform.localScale = src.transform.lossyScale;
                foreach (var p in map.ToArray())
                    if (p.Key is Component c) CopyFields(c, p.Value, map, 0);
                if (parent != null) root.transform.SetParent(parent, worldStays || position != null);
                if (position != null) root.transform.SetPositionAndRotation(position.Value, rotation.Value);
                else if (parent != null && !worldStays) root.transform.SetLocalPositionAndRotation(src.transform.localPosition, src.transform.localRotation);
                if (parent != null && !worldStays && position == null) root.transform.localScale = src.transform.localScale;
            }
            finally
            {
                _deferring--;
            }
            if (root.activeInHierarchy) SetTreeActive(root, true);
            return (T)map[original];
        }

        private static GameObject CloneTree(GameObject src, Dictionary<object, object> map)
        {
            var go = new GameObject(src.name, src.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes) { layer = src.layer, tag = src.tag };
            go._activeSelf = src._activeSelf;
            map[src] = go;
            map[src.transform] = go.transform;
            go.transform.SetLocalPositionAndRotation(src.transform.localPosition, src.transform.localRotation);
            go.transform.localScale = src.transform.localScale;
            foreach (var c in src._components.ToArray())
                if (!(c is Transform) && !c._destroyed)
                {
                    var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                    if (c is Behaviour b) ((Behaviour)copy)._enabled = b._enabled;
                    go.Attach(copy);
                    map[c] = copy;
                }
            foreach (var t in src.transform._children.ToArray())
            {
                var child = CloneTree(t.gameObject, map).transform;
                child._parent = go.transform;
                go.transform._children.Add(child);
            }
            return go;
        }

        private static readonly HashSet<Type> _engineTypes = new HashSet<Type> { typeof(object), typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(Transform), typeof(ScriptableObject) };
        private static readonly object Skip = new object();

        private static void CopyFields(object src, object dst, Dictionary<object, object> map, int depth)
        {
            for (var t = src.GetType(); !_engineTypes.Contains(t); t = t.BaseType)
                foreach (var f in t.GetFields(All))
                {
                    // Every instance field is copied except NonSerialized, readonly and const
                    // ones, so private fields without SerializeField are copied too, which Unity's
                    // Instantiate does not do.
                    if ((f.Attributes & (FieldAttributes.NotSerialized | FieldAttributes.InitOnly | FieldAttributes.Literal)) != 0) continue;
                    var v = CopyValue(f.GetValue(src), map, depth);
                    if (v != Skip) f.SetValue(dst, v);
                }
        }

        private static object CopyValue(object v, Dictionary<object, object> map, int depth)
        {
            if (v == null || v is string) return v;
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
            if (v is Delegate) return Skip;
            var t = v.GetType();
            if (map.TryGetValue(v, out var done) && !t.IsValueType) return done;
            if (v is Array a && t.GetArrayRank() == 1)
            {
                var r = Array.CreateInstance(t.GetElementType(), a.Length);
                for (var i = 0; i < a.Length; i++)
                {
                    var x = CopyValue(a.GetValue(i), map, depth);
                    r.SetValue(x == Skip ? null : x, i);
                }
                return r;
            }
            if (v is IList l && t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var r = (IList)Activator.CreateInstance(t);
                foreach (var e in l)
                {
                    var x = CopyValue(e, map, depth);
                    if (x != Skip) r.Add(x);
                }
                return r;
            }
            var ns = t.Namespace ?? "";
            // System types and other reference types without Serializable, such as a Dictionary,
            // return Skip and keep the value the clone's constructor gave them; nesting deeper
            // than 8 levels is cut off the same way.
            if (t.IsPrimitive || t.IsEnum || ns.StartsWith("System") || (t.IsValueType && ns.StartsWith("UnityEngine"))) return t.IsValueType ? v : Skip;
            if ((t.Attributes & TypeAttributes.Serializable) == 0 || depth > 8) return t.IsValueType ? v : Skip;
            var copy = t.IsValueType || t.GetConstructor(All & ~BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null) == null ? RuntimeHelpers.GetUninitializedObject(t) : Activator.CreateInstance(t, true);
            if (!t.IsValueType) map[v] = copy;
            CopyFields(v, copy, map, depth + 1);
            return copy;
        }
    }
}
