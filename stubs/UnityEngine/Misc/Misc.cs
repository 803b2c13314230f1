// Stand-in for UnityEngine (Unity engine): Screen, Ping, Addressables, CrashReportHandler, Profiling and SocialPlatforms as src calls them.
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine
{
    public static class Screen
    {
        /// <summary>
        /// Screen size is held in fixed, writable fields here, while Unity reports the current
        /// screen or window size through read-only properties.
        /// </summary>
        public static int width = 1920;
        public static int height = 1080;
    }

    public sealed class Ping
    {
        public Ping(string address)
        {
            ip = address;
        }

        // Host-facing: the round trip to an address in ms (0 for addresses not set); EngineHost.Reset clears it.
        public static readonly Dictionary<string, int> Times = new Dictionary<string, int>();
        static Ping() => EngineHost.OnReset += Times.Clear;

        public string ip { get; }
        /// <summary>
        /// Unity's Ping sends a real network request and finishes later, but this stub is done at
        /// once and reports the time set in Times.
        /// </summary>
        public bool isDone => true;
        public int time => Times.TryGetValue(ip ?? "", out var t) ? t : 0;
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None, Succeeded, Failed }

    public struct AsyncOperationHandle<TObject>
    {
        internal AsyncOperationHandle(TObject result, bool ok)
        {
            Result = result;
            Status = ok ? AsyncOperationStatus.Succeeded : AsyncOperationStatus.Failed;
        }

        public TObject Result { get; }
        public AsyncOperationStatus Status { get; }
        public bool IsDone => true;
        public Task<TObject> Task => System.Threading.Tasks.Task.FromResult(Result);
    }
}

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        private static readonly HashSet<GameObject> _instances = new HashSet<GameObject>();

        static Addressables()
        {
            EngineHost.OnReset += _instances.Clear;
        }

        public static AsyncOperationHandle<GameObject> InstantiateAsync(object key, Transform parent = null, bool instantiateInWorldSpace = false, bool trackHandle = true)
        {
            // Real Addressables loads from its catalogue asynchronously, but this stub looks the
            // key up with Resources.Load and finishes before returning.
            GameObject prefab = Resources.Load<GameObject>(key?.ToString());
            if (prefab == null)
            {
                Debug.LogError($"Addressables: no asset registered under key '{key}'");
                return new AsyncOperationHandle<GameObject>(null, false);
            }
            GameObject go = Object.Instantiate(prefab, parent, instantiateInWorldSpace);
            _instances.Add(go);
            return new AsyncOperationHandle<GameObject>(go, true);
        }

        public static bool ReleaseInstance(GameObject instance)
        {
            if (!_instances.Remove(instance))
            {
                return false;
            }
            Object.Destroy(instance);
            return true;
        }
    }
}

namespace UnityEngine.CrashReportHandler
{
    public static class CrashReportHandler
    {
        private static readonly Dictionary<string, string> _metadata = new Dictionary<string, string>();

        static CrashReportHandler()
        {
            EngineHost.OnReset += _metadata.Clear;
        }

        public static bool enableCaptureExceptions { get; set; } = true;

        public static string GetUserMetadata(string key) => _metadata.TryGetValue(key, out string v) ? v : null;

        public static void SetUserMetadata(string key, string value)
        {
            if (value == null)
            {
                _metadata.Remove(key);
            }
            else
            {
                _metadata[key] = value;
            }
        }
    }
}

namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        public static void BeginSample(string name)
        {
        }

        public static void EndSample()
        {
        }
    }
}

namespace UnityEngine.SocialPlatforms
{
    public enum TimeScope { Today, Week, AllTime }
}
