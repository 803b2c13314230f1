// Stand-in for UnityEngine (Unity engine): GameObject and its components (lookup, activation, messages).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> _components = new List<Component>();
        internal bool _activeSelf = true, _prefab;
        internal int _scene;
        private Transform _transform;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            _scene = SceneManager._building ?? SceneManager._active;
            var rect = components.FirstOrDefault(t => typeof(Transform).IsAssignableFrom(t));
            transform = (Transform)Activator.CreateInstance(rect ?? typeof(Transform), true);
            EngineHost._objects.Add(this);
            foreach (var t in components)
                if (t != rect) AddComponent(t);
        }

        public Transform transform
        {
            get => _transform;
            internal set
            {
                value._gameObject = this;
                if (_transform == null) _components.Add(value);
                else _components[_components.IndexOf(_transform)] = value;
                _transform = value;
            }
        }

        public GameObject gameObject => this;
        public Scene scene => new Scene(transform.root.gameObject._scene);
        /// <summary>
        /// Any value is kept here, while Unity accepts only layers 0 to 31 and reports an error for
        /// any other.
        /// </summary>
        public int layer { get; set; }
        public bool isStatic { get; set; }
        /// <summary>
        /// The setter takes any string here, while Unity throws for a tag that is not defined in
        /// the project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string tag) => this.tag == tag;
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && !_destroyed && !_prefab && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public bool active { get => activeInHierarchy; set => SetActive(value); }

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            var was = activeInHierarchy;
            _activeSelf = value;
            if (was != activeInHierarchy) EngineHost.SetTreeActive(this, !was);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            foreach (var a in type.GetCustomAttributes(true).Where(a => a.GetType().Name == "RequireComponent"))
                foreach (var f in a.GetType().GetFields())
                    if (f.GetValue(a) is Type req && GetComponent(req) == null) AddComponent(req);
            var c = (Component)Activator.CreateInstance(type, true);
            if (c is Transform t)
            {
                t.CopyFrom(transform);
                transform = t;
                return t;
            }
            Attach(c);
            if (activeInHierarchy && !EngineHost.Deferring) EngineHost.Activate(c);
            return c;
        }

        internal void Attach(Component c)
        {
            c._gameObject = this;
            _components.Add(c);
            EngineHost._components.Add(c);
        }

        private IEnumerable<Component> Alive => _components.Where(c => !c._destroyed);

        public Component GetComponent(Type type) => Alive.FirstOrDefault(type.IsInstanceOfType);
        public T GetComponent<T>() => Alive.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => Alive.OfType<T>().ToArray();
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
        public bool TryGetComponent(Type type, out Component component) => (component = GetComponent(type)) != null;

        internal IEnumerable<GameObject> Tree(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (Transform child in transform)
                foreach (var g in child.gameObject.Tree(includeInactive))
                    yield return g;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Tree(includeInactive).SelectMany(g => g.Alive.OfType<T>()).ToArray();

        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            for (var t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) list.AddRange(t.gameObject.Alive.OfType<T>());
            return list.ToArray();
        }

        public T GetComponentInParent<T>(bool includeInactive = false) => GetComponentsInParent<T>(includeInactive).FirstOrDefault();

        public void SendMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) => Send(new[] { this }, methodName, value, options);
        public void BroadcastMessage(string methodName, object parameter = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) => Send(Tree(false), methodName, parameter, options);

        public void SendMessageUpwards(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            var list = new List<GameObject>();
            for (var t = transform; t != null; t = t.parent) list.Add(t.gameObject);
            Send(list, methodName, value, options);
        }

        private static void Send(IEnumerable<GameObject> targets, string name, object value, SendMessageOptions options)
        {
            var any = false;
            foreach (var g in targets.ToArray())
                foreach (var c in g.Alive.ToArray())
                    any |= EngineHost.Call(c, name, value, true);
            if (!any && options == SendMessageOptions.RequireReceiver) Debug.LogError("SendMessage " + name + " has no receiver!");
        }

        public static GameObject Find(string name)
        {
            var parts = name.Trim('/').Split('/');
            foreach (var o in EngineHost._objects.ToArray())
                if (o is GameObject g && !g._destroyed && g.activeInHierarchy && g.name == parts[parts.Length - 1])
                {
                    var t = g.transform;
                    var ok = true;
                    for (var i = parts.Length - 2; i >= 0 && ok; i--) ok = (t = t.parent) != null && t.name == parts[i];
                    if (ok && (!name.StartsWith("/") || t.parent == null)) return g;
                }
            return null;
        }
    }

    public class Component : Object
    {
        internal GameObject _gameObject;
        internal bool _awoken, _onEnabled, _started;

        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject.transform;
        public override string name { get => _gameObject.name; set => _gameObject.name = value; }
        public string tag { get => _gameObject.tag; set => _gameObject.tag = value; }
        public bool CompareTag(string tag) => _gameObject.tag == tag;

        public Component GetComponent(Type type) => _gameObject.GetComponent(type);
        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => _gameObject.GetComponents<T>();
        public bool TryGetComponent<T>(out T component) => _gameObject.TryGetComponent(out component);
        public bool TryGetComponent(Type type, out Component component) => _gameObject.TryGetComponent(type, out component);
        public T GetComponentInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => _gameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => _gameObject.GetComponentsInParent<T>(includeInactive);

        public void SendMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) => _gameObject.SendMessage(methodName, value, options);
        public void BroadcastMessage(string methodName, object parameter = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) => _gameObject.BroadcastMessage(methodName, parameter, options);
        public void SendMessageUpwards(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) => _gameObject.SendMessageUpwards(methodName, value, options);
    }

    public class Behaviour : Component
    {
        internal bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (!_gameObject.activeInHierarchy) return;
                if (!value) EngineHost.Deactivate(this, false);
                else if (!EngineHost.Deferring) EngineHost.Activate(this);
            }
        }

        public bool isActiveAndEnabled => _onEnabled && !_destroyed;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(System.Collections.IEnumerator routine) => EngineHost.StartCoroutine(this, routine, null);

        public Coroutine StartCoroutine(string methodName, object value = null)
        {
            var m = EngineHost.FindMethod(GetType(), methodName, value, true);
            return EngineHost.StartCoroutine(this, (System.Collections.IEnumerator)m.Invoke(this, m.GetParameters().Length == 0 ? null : new[] { value }), methodName);
        }

        public void StopCoroutine(Coroutine routine) => routine?.Stop();
        public void StopCoroutine(System.Collections.IEnumerator routine) => EngineHost.StopCoroutines(this, c => c._routine == routine);
        public void StopCoroutine(string methodName) => EngineHost.StopCoroutines(this, c => c._method == methodName);
        public void StopAllCoroutines() => EngineHost.StopCoroutines(this, c => true);

        public void Invoke(string methodName, float time) => EngineHost._invokes.Add(new EngineHost.Invocation { Owner = this, Method = methodName, At = EngineHost._time + time, Rate = -1 });
        public void InvokeRepeating(string methodName, float time, float repeatRate) => EngineHost._invokes.Add(new EngineHost.Invocation { Owner = this, Method = methodName, At = EngineHost._time + time, Rate = repeatRate });
        public void CancelInvoke() => EngineHost._invokes.RemoveAll(i => i.Owner == (object)this);
        public void CancelInvoke(string methodName) => EngineHost._invokes.RemoveAll(i => i.Owner == (object)this && i.Method == methodName);
        public bool IsInvoking() => EngineHost._invokes.Any(i => i.Owner == (object)this);
        public bool IsInvoking(string methodName) => EngineHost._invokes.Any(i => i.Owner == (object)this && i.Method == methodName);

        public static void print(object message) => Debug.Log(message);
    }
}
