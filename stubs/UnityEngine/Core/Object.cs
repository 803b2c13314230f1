// Stand-in for UnityEngine (Unity engine): Object base (identity, destroyed-equals-null, Instantiate/Destroy/Find).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }

    public class Object
    {
        internal static int _nextId;
        internal int _id = ++_nextId;
        internal bool _destroyed;
        private string _name = "";

        public virtual string name { get => _name; set => _name = value; }
        public int GetInstanceID() => _id;
        public override int GetHashCode() => _id;
        public override string ToString() => name + " (" + GetType().FullName + ")";
        public override bool Equals(object other) => other is Object o ? this == o : other == null && _destroyed;

        private static bool IsNull(Object o) => (object)o == null || o._destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);

        public static T Instantiate<T>(T original) where T : Object => EngineHost.Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => EngineHost.Clone(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object => EngineHost.Clone(original, parent, instantiateInWorldSpace, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => EngineHost.Clone(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => EngineHost.Clone(original, parent, true, position, rotation);

        public static void Destroy(Object obj, float t = 0f)
        {
            if (obj) EngineHost._pendingDestroy.Add((obj, EngineHost._time + t));
        }

        /// <summary>
        /// allowDestroyingAssets is ignored here, while Unity refuses to destroy an asset unless it
        /// is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false) => EngineHost.DestroyNow(obj);

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go) go.transform.root.gameObject._scene = SceneManagement.SceneManager._ddol;
        }

        internal static IEnumerable<T> Live<T>(bool includeInactive)
        {
            foreach (var o in EngineHost._objects.ToArray())
            {
                if (o._destroyed) continue;
                if (o is GameObject go)
                {
                    if (!go.activeInHierarchy && (!includeInactive || go.transform.root.gameObject._prefab)) continue;
                    if (go is T g) yield return g;
                    foreach (var c in go._components.ToArray())
                        if (c is T t && !c._destroyed) yield return t;
                }
                else if (o is T so) yield return so;
            }
        }

        public static T FindObjectOfType<T>(bool includeInactive = false) where T : Object => Live<T>(includeInactive).FirstOrDefault();
        public static T[] FindObjectsOfType<T>(bool includeInactive = false) where T : Object => Live<T>(includeInactive).ToArray();
        public static T FindAnyObjectByType<T>(FindObjectsInactive findObjectsInactive = FindObjectsInactive.Exclude) where T : Object => Live<T>(findObjectsInactive == FindObjectsInactive.Include).FirstOrDefault();
        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive = FindObjectsInactive.Exclude) where T : Object => Live<T>(findObjectsInactive == FindObjectsInactive.Include).FirstOrDefault();
        /// <summary>
        /// sortMode is ignored in this stub, so the results are never sorted by instance ID, unlike
        /// Unity with FindObjectsSortMode.InstanceID.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => Live<T>(false).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object => Live<T>(findObjectsInactive == FindObjectsInactive.Include).ToArray();
    }
}
