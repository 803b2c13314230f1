// Stand-in for UnityEngine (Unity engine): Time, Application, Debug, PlayerPrefs, Resources, ScriptableObject.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public static class Time
    {
        public static float time => (float)(EngineHost._inFixed ? EngineHost._fixedTime : EngineHost._time);
        public static double timeAsDouble => EngineHost._inFixed ? EngineHost._fixedTime : EngineHost._time;
        public static float deltaTime => EngineHost._inFixed ? fixedDeltaTime : EngineHost._deltaTime;
        public static float unscaledDeltaTime => EngineHost._unscaledDeltaTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount => EngineHost._frame;
        public static float realtimeSinceStartup => (float)EngineHost._realtime;
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        private static string _persistentDataPath;
        public static event LogCallback logMessageReceived;
        public static event Action onBeforeRender;
        public static string persistentDataPath => _persistentDataPath ??= Directory.CreateTempSubdirectory("persistent-").FullName;
        public static string dataPath => AppContext.BaseDirectory;
        /// <summary>
        /// Fixed at false in this stub, whereas Unity gives true when running inside the editor.
        /// </summary>
        public static bool isEditor => false;
        public static bool isPlaying => true;
        /// <summary>
        /// Always true here, while Unity reports whether the player window actually has focus.
        /// </summary>
        public static bool isFocused => true;
        public static int targetFrameRate { get; set; } = -1;
        public static bool quitRequested { get; private set; }

        /// <summary>
        /// Only sets a flag in this stub, while Unity shuts the player down and ignores the call in
        /// the editor.
        /// </summary>
        public static void Quit() => quitRequested = true;

        public static void OpenURL(string url) => Debug.Log("OpenURL: " + url);

        internal static void RaiseLog(string condition, string stackTrace, LogType type) => logMessageReceived?.Invoke(condition, stackTrace, type);
        internal static void RaiseBeforeRender() => onBeforeRender?.Invoke();

        internal static void Reset()
        {
            if (_persistentDataPath != null) Directory.Delete(_persistentDataPath, true);
            _persistentDataPath = null;
            logMessageReceived = null;
            onBeforeRender = null;
            targetFrameRate = -1;
            quitRequested = false;
        }
    }

    public static class Debug
    {
        /// <summary>
        /// Always true here, while Unity gives true only in development builds and in the editor.
        /// </summary>
        public static bool isDebugBuild => true;

        private static void Write(LogType type, object message, string stackTrace = "")
        {
            var text = message?.ToString() ?? "Null";
            Console.WriteLine("[" + type + "] " + text);
            Application.RaiseLog(text, stackTrace, type);
        }

        public static void Log(object message, Object context = null) => Write(LogType.Log, message);
        public static void LogWarning(object message, Object context = null) => Write(LogType.Warning, message);
        public static void LogError(object message, Object context = null) => Write(LogType.Error, message);
        public static void LogException(Exception exception, Object context = null) => Write(LogType.Exception, exception.GetType().Name + ": " + exception.Message + " " + exception.StackTrace?.Split('\n')[0].Trim(), exception.StackTrace ?? "");
        public static void LogFormat(string format, params object[] args) => Write(LogType.Log, string.Format(format, args));

        public static void Assert(bool condition, object message = null)
        {
            if (!condition) Write(LogType.Assert, message ?? "Assertion failed");
        }

        /// <summary>
        /// These do nothing here, while Unity pauses the editor or draws debug lines in the scene
        /// view.
        /// </summary>
        public static void Break() { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color = default, float duration = 0f, bool depthTest = true) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color = default, float duration = 0f, bool depthTest = true) { }
    }

    public static class PlayerPrefs
    {
        internal static readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        public static void SetInt(string key, int value) => _values[key] = value;
        public static void SetFloat(string key, float value) => _values[key] = value;
        public static void SetString(string key, string value) => _values[key] = value;
        public static int GetInt(string key, int defaultValue = 0) => _values.TryGetValue(key, out var v) && v is int i ? i : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0f) => _values.TryGetValue(key, out var v) && v is float f ? f : defaultValue;
        public static string GetString(string key, string defaultValue = "") => _values.TryGetValue(key, out var v) && v is string s ? s : defaultValue;
        public static bool HasKey(string key) => _values.ContainsKey(key);
        public static void DeleteKey(string key) => _values.Remove(key);
        public static void DeleteAll() => _values.Clear();
        /// <summary>
        /// Empty here, so values live only in the in-memory dictionary, whereas Unity writes
        /// preferences to disk.
        /// </summary>
        public static void Save() { }
    }

    public static class Resources
    {
        internal static readonly Dictionary<string, Object> _assets = new Dictionary<string, Object>();
        public static Object Load(string path) => Load<Object>(path);
        public static T Load<T>(string path) where T : Object => _assets.TryGetValue(path, out var o) ? o as T : null;
        public static T[] LoadAll<T>(string path) where T : Object => _assets.Where(p => path == "" || p.Key == path || p.Key.StartsWith(path.TrimEnd('/') + "/")).Select(p => p.Value).OfType<T>().ToArray();
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            EngineHost.RegisterAsset(so);
            return so;
        }
    }
}
