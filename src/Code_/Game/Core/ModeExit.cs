/*
 * Persistent singleton that takes the client out of the current networked session and back to a
 * scene. Exit works only for an online client and returns to the start scene after an optional
 * delay. ForceExit and ForceExitTo skip those checks, and ForceExitTo can name another scene. Each
 * entry point stops any running exit routine before starting a new one, and Exitting is true from
 * the start of the routine until the scene load is requested.
 */
using System.Collections;

using UnityEngine;
using Unity.Netcode;

using MasterServerToolkit.MasterServer;

using NaughtyAttributes;

public class ModeExit : MonoBehaviour
{
    public bool Exitting { get => _exitting; }

    public static ModeExit Instance;

    [SerializeField] GameEvent _quitEvent;
    [Scene]
    [SerializeField] string _startScene;

    private bool _exitting;

    private void Awake()
    {
        if (Instance == null)
            Instance = this;
        else
            Destroy(gameObject);

        DontDestroyOnLoad(gameObject);
    }

    public static void Exit(float delay = 0)
    {
        Instance.SafeExit_internal(delay);
    }

    public static void ForceExit()
    {
        Instance.ForceExit_internal();
    }

    public static void ForceExitTo(string scene)
    {
        Instance.ForceExit_internal(scene);
    }

    private void SafeExit_internal(float delay = 0)
    {
        if (Utils.IsOffline)
            return;

        if (!Utils.IsClient)
            return;

        StopAllCoroutines();
        StartCoroutine(ExitRoutine(delay, _startScene));
    }

    private void ForceExit_internal(string scene = null)
    {
        string target = string.IsNullOrEmpty(scene) ? _startScene : scene;

        StopAllCoroutines();
        StartCoroutine(ExitRoutine(0, target));
    }

    private IEnumerator ExitRoutine(float delay, string scene)
    {
        _exitting = true;
        _quitEvent.Raise(true);

        if  (delay > 0)
            yield return Utils.WaitForSeconds(delay);

        if (PlayerUtils.LocalPlayer != null)
        {
            PlayerUtils.LocalPlayer.Blink.CloseEyes(0.5f, true, true);
            Utils.Flush(PlayerUtils.LocalPlayer.Data.leftHandInteractor.interactionManager);
        }

        // Waits the same 0.5 s that is passed to CloseEyes before shutting down the
        // NetworkManager, then waits one more frame before loading the scene.
        yield return Utils.WaitForSeconds(0.5f);
        NetworkManager.Singleton.Shutdown();
        yield return null;

        Utils.LoadScene(scene, true);

        _exitting = false;
    }
}
