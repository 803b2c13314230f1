/*
 * Shared helpers: Netcode role checks, coroutine scheduling on one lazily created runner that
 * persists across scenes, scene loading and waiting, and small math, parsing, network and XR
 * utilities. The waiting helpers wrap a yield instruction or a loop in a private routine and start
 * it on that runner, so their callbacks run on later frames. The server and client checks go
 * through IsOnline, so they read false when no NetworkManager exists or it is not listening.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.XR.Interaction.Toolkit;
using Object = UnityEngine.Object;

public static class Utils
{
    /// <summary>
    /// Cached WaitForSeconds instances keyed by exact float duration, so repeated waits of the same
    /// length reuse one object.
    /// </summary>
    private static readonly Dictionary<float, UnityEngine.WaitForSeconds> _waits = new Dictionary<float, UnityEngine.WaitForSeconds>();
    private static CoroutineRunner _runner;

    public static bool NetworkManagerExists => NetworkManager.Singleton != null;
    public static bool IsOnline => NetworkManagerExists && NetworkManager.Singleton.IsListening;
    public static bool IsOffline => !IsOnline;
    public static bool IsServer => IsOnline && NetworkManager.Singleton.IsServer;
    public static bool IsNotServer => !IsServer;
    public static bool IsClient => IsOnline && NetworkManager.Singleton.IsClient;
    public static bool IsNotClient => !IsClient;
    /// <summary>
    /// Only a server reads ConnectedClients; elsewhere the count is 0.
    /// </summary>
    public static int NetworkClientsCount => IsServer ? NetworkManager.Singleton.ConnectedClients.Count : 0;
    public static bool HasClients => NetworkClientsCount > 0;
    /// <summary>
    /// Reads 0 when no NetworkManager exists, the same value as the server's own client id.
    /// </summary>
    public static ulong LocalClientId => NetworkManagerExists ? NetworkManager.Singleton.LocalClientId : 0;
    public static ulong LocalPlayerId => LocalClientId;

    private static CoroutineRunner Runner
    {
        get
        {
            // Unity's == also treats a destroyed runner as null, so a fresh one is made if the old
            // one was destroyed.
            if (_runner == null)
            {
                var go = new GameObject(nameof(CoroutineRunner));
                Object.DontDestroyOnLoad(go);
                _runner = go.AddComponent<CoroutineRunner>();
            }
            return _runner;
        }
    }

    /// <summary>
    /// Always false off the server, where the client table is not read.
    /// </summary>
    public static bool NGOContains(ulong clientId) => IsServer && NetworkManager.Singleton.ConnectedClients.ContainsKey(clientId);

    public static UnityEngine.WaitForSeconds WaitForSeconds(float seconds)
    {
        // The instruction is built on the first request for a duration; later calls with the same
        // value share it.
        if (!_waits.TryGetValue(seconds, out var wait))
            _waits[seconds] = wait = new UnityEngine.WaitForSeconds(seconds);
        return wait;
    }

    public static Coroutine StartRoutine(IEnumerator routine) => Runner.StartCoroutine(routine);

    public static void StopCoroutine(Coroutine routine)
    {
        if (routine != null)
            Runner.StopCoroutine(routine);
    }

    /// <summary>
    /// realtime creates a new WaitForSecondsRealtime each call and ignores Time.timeScale;
    /// otherwise the cached scaled wait is used.
    /// </summary>
    public static Coroutine WaitAndPerform(float seconds, Action action, bool realtime = false) => StartRoutine(Perform(realtime ? new WaitForSecondsRealtime(seconds) : WaitForSeconds(seconds), action));

    /// <summary>
    /// Each cycle waits first, so the first call comes after one interval; a times of 0 or less
    /// never calls the action.
    /// </summary>
    public static Coroutine WaitAndPerformCyclic(float interval, int times, Action action) => StartRoutine(PerformCyclic(interval, times, action));

    public static Coroutine W1(Action action) => WaitAndPerform(1f, action);
    public static Coroutine W2(Action action) => WaitAndPerform(2f, action);
    /// <summary>
    /// Yielding null waits one frame, so the action runs on the next frame; W2Frames yields twice.
    /// </summary>
    public static Coroutine W1Frame(Action action) => StartRoutine(Perform(null, action));
    public static Coroutine W2Frames(Action action) => StartRoutine(Perform(null, action, 2));

    /// <summary>
    /// Unity's WaitUntil polls the condition once per frame.
    /// </summary>
    public static Coroutine WaitUntil(Func<bool> condition, Action action) => StartRoutine(Perform(new UnityEngine.WaitUntil(condition), action));

    public static bool SceneActive(string scene) => SceneManager.GetActiveScene().name == scene;

    public static Coroutine WaitUntilSceneIsActive(string scene, Action action) => StartRoutine(WaitUntilSceneIsActiveRoutine(scene, action));

    public static IEnumerator WaitUntilSceneIsActiveRoutine(string scene, Action action = null) => Perform(new UnityEngine.WaitUntil(() => SceneActive(scene)), action);

    public static Coroutine WaitUntilSceneIsLoaded(string scene, Action action) => StartRoutine(WaitUntilSceneIsLoadedRoutine(scene, action));

    /// <summary>
    /// Polls GetSceneByName every frame until the scene reports isLoaded; a name that never loads
    /// keeps the routine waiting.
    /// </summary>
    public static IEnumerator WaitUntilSceneIsLoadedRoutine(string scene, Action action = null) => Perform(new UnityEngine.WaitUntil(() => SceneManager.GetSceneByName(scene).isLoaded), action);

    public static void LoadScene(string scene, bool async = false) => LoadScene(scene, LoadSceneMode.Single, async);

    public static void LoadScene(string scene, LoadSceneMode mode, bool async = false)
    {
        if (async)
            SceneManager.LoadSceneAsync(scene, mode);
        else
            SceneManager.LoadScene(scene, mode);
    }

    public static void UnloadAllScenesExcept(string scene)
    {
        // Scenes are collected first and unloaded afterwards, so the indexed walk over sceneCount
        // is not disturbed by unloading.
        var toUnload = new List<Scene>();
        for (int i = 0; i < SceneManager.sceneCount; i++)
        {
            var loaded = SceneManager.GetSceneAt(i);
            if (loaded.name != scene)
                toUnload.Add(loaded);
        }
        foreach (var loaded in toUnload)
            SceneManager.UnloadSceneAsync(loaded);
    }

    /// <summary>
    /// Example with 3 items: id 2 gives 0 with loop and stays 2 without; id 0 gives 1.
    /// </summary>
    public static int NextId(ICollection list, int id, bool loop) => id + 1 < list.Count ? id + 1 : loop ? 0 : list.Count - 1;

    /// <summary>
    /// Example with 3 items: id 0 gives 2 with loop and stays 0 without.
    /// </summary>
    public static int PreviousId(ICollection list, int id, bool loop) => id > 0 ? id - 1 : loop ? list.Count - 1 : 0;

    /// <summary>
    /// Tests one bit of the mask; layer 5 checks 1 &lt;&lt; 5 = 32.
    /// </summary>
    public static bool HasLayer(this LayerMask mask, int layer) => (mask.value & (1 << layer)) != 0;

    public static void RemoveUnorderedAt<T>(this List<T> list, int index)
    {
        // Moves the last item into index and drops the tail, which changes the order: [a,b,c,d] at
        // 1 becomes [a,d,c]. An empty list throws from the indexer.
        int last = list.Count - 1;
        list[index] = list[last];
        list.RemoveAt(last);
    }

    /// <summary>
    /// Wraps the text in a rich-text color tag with the color written as RRGGBBAA hex.
    /// </summary>
    public static string ToColor(string text, Color color) => $"<color=#{ColorUtility.ToHtmlStringRGBA(color)}>{text}</color>";

    /// <summary>
    /// Linear map: 5 from 0..10 to 100..200 gives 150. Equal from1 and to1 divide by zero and give
    /// infinity or NaN.
    /// </summary>
    public static float Remap(float value, float from1, float to1, float from2, float to2) => from2 + (value - from1) * (to2 - from2) / (to1 - from1);

    public static AnimationCurve ScaleCurve(AnimationCurve curve, float duration, float valueScale)
    {
        var keys = curve.keys;
        // Stretches time so that the last key lands on duration; a last key at 2 s with duration 4
        // gives timeScale 2. An empty curve, or a last key at 0, keeps a scale of 1.
        float timeScale = keys.Length > 0 && keys[keys.Length - 1].time > 0 ? duration / keys[keys.Length - 1].time : 1f;
        for (int i = 0; i < keys.Length; i++)
        {
            keys[i].time *= timeScale;
            keys[i].value *= valueScale;
            // Tangents are value over time, so they scale by valueScale / timeScale; doubling both
            // time and value leaves them unchanged.
            keys[i].inTangent *= valueScale / timeScale;
            keys[i].outTangent *= valueScale / timeScale;
        }
        return new AnimationCurve(keys);
    }

    public static float DistanceTo(Component from, Component to) => Vector3.Distance(from.transform.position, to.transform.position);

    public static float TotalDuration(ParticleSystem particles)
    {
        var main = particles.main;
        // Emission duration plus the largest constant start lifetime; constantMax takes the upper
        // bound of a random-between-constants lifetime.
        return main.duration + main.startLifetime.constantMax;
    }

    public static bool IsValid(Vector3 v) => IsFinite(v.x) && IsFinite(v.y) && IsFinite(v.z);

    /// <summary>
    /// NaN and both infinities become 0.
    /// </summary>
    public static float Sanitize(float value) => IsFinite(value) ? value : 0f;

    public static Vector3 ToVector3(string text)
    {
        // Accepts text such as "(1, 2, 3)". Outer parentheses and spaces are trimmed, values split
        // on commas and parsed in the invariant culture. Fewer than three values, or any
        // unparsable part, throws.
        var v = ParseFloats(text);
        return new Vector3(v[0], v[1], v[2]);
    }

    public static Quaternion ToQuaternion(string text)
    {
        var v = ParseFloats(text);
        // Needs four values, in x, y, z, w order.
        return new Quaternion(v[0], v[1], v[2], v[3]);
    }

    public static int FindFreeUDPPort(int minPort, int maxPort)
    {
        // Takes the UDP listeners active at the moment of the call and returns the lowest port in
        // range not among them, or -1 when every port in range is in use.
        var used = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().GetActiveUdpListeners().Select(e => e.Port).ToHashSet();
        for (int port = minPort; port <= maxPort; port++)
            if (!used.Contains(port))
                return port;
        return -1;
    }

    public static Coroutine Ping(string address, Action<int> onDone) => StartRoutine(PingRoutine(address, onDone));

    /// <summary>
    /// Logs with owner as the context so the console entry points at it; a missing value returns
    /// false.
    /// </summary>
    public static bool Validate(Object owner, Object value, string fieldName)
    {
        if (value != null)
            return true;
        Logger.LogError($"[{owner.name}] {fieldName} is not assigned!", owner);
        return false;
    }

    /// <summary>
    /// Makes the interactable's own manager drop any current selection of it.
    /// </summary>
    public static void CancelSelection(XRGrabInteractable interactable) => interactable.interactionManager.CancelInteractableSelection(interactable);

    public static void Flush(XRInteractionManager manager)
    {
        // Scans all interactors Unity finds and cancels the selections of those registered with
        // this manager only.
        foreach (var interactor in Object.FindObjectsOfType<XRBaseInteractor>())
            if (interactor.interactionManager == manager)
                manager.CancelInteractorSelection(interactor);
    }

    public static void Copy<T>(T target, T source) where T : Component
    {
        // Copies only readable and writable public instance properties declared on T itself,
        // skipping indexers; inherited ones such as Component's are left alone.
        foreach (var property in typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            if (property.CanRead && property.CanWrite && property.GetIndexParameters().Length == 0)
                property.SetValue(target, property.GetValue(source));
    }

    private static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

    /// <summary>
    /// Trim removes only leading and trailing parentheses and spaces; spaces after commas are left
    /// to float.Parse, which accepts surrounding whitespace.
    /// </summary>
    private static float[] ParseFloats(string text) => text.Trim('(', ')', ' ').Split(',').Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray();

    private static IEnumerator Perform(object wait, Action action, int frames = 1)
    {
        // frames is how many times wait is yielded; with null each yield is one frame.
        for (int i = 0; i < frames; i++)
            yield return wait;
        // The action may be null, which lets the scene-waiting routines serve as plain waits.
        action?.Invoke();
    }

    private static IEnumerator PerformCyclic(float interval, int times, Action action)
    {
        for (int i = 0; i < times; i++)
        {
            yield return WaitForSeconds(interval);
            action();
        }
    }

    private static IEnumerator PingRoutine(string address, Action<int> onDone)
    {
        var ping = new UnityEngine.Ping(address);
        // Checks once per frame until the ping completes, then passes its time on.
        while (!ping.isDone)
            yield return null;
        onDone(ping.time);
    }
}
