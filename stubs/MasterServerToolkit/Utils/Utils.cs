// Stand-in for MasterServerToolkit.Utils and .Extensions (MasterServerToolkit): the self-creating singleton, string/Transform helpers.
using UnityEngine;

namespace MasterServerToolkit.Utils
{
    // The first access creates a GameObject holding T when none exists.
    public class DynamicSingletonBehaviour<T> : MonoBehaviour where T : MonoBehaviour
    {
        private static T _instance;

        public static T Instance
        {
            get
            {
                if (_instance == null)
                {
                    var go = new GameObject("--" + typeof(T).Name);
                    _instance = go.AddComponent<T>();
                    DontDestroyOnLoad(go);
                }
                return _instance;
            }
        }

        protected virtual void Awake()
        {
            if (_instance != null && _instance != this) Destroy(gameObject);
            else _instance = this as T;
        }
    }
}

namespace MasterServerToolkit.Extensions
{
    public static class MstExtensions
    {
        public static string ToGreen(this string value) => $"<color=#00FF00>{value}</color>";
        public static string ToRed(this string value) => $"<color=#FF0000>{value}</color>";

        public static void RemoveChildren(this Transform transform)
        {
            for (int i = transform.childCount - 1; i >= 0; i--) Object.Destroy(transform.GetChild(i).gameObject);
        }
    }
}
