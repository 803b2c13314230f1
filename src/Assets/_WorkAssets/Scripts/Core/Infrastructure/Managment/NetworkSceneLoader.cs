/*
 * Runs scene loads on the shared coroutine runner, after an optional delay. A server asked for a
 * network load hands the load to Netcode's scene manager. Otherwise the scene loads locally and
 * becomes the active scene once it is loaded. In additive mode it can also unload the scene that
 * was active before.
 */
using System.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

public class NetworkSceneLoader
{
    public static NetworkSceneLoader Instance { get; } = new NetworkSceneLoader();

    public void LoadLevel(string sceneName, LoadSceneMode mode = LoadSceneMode.Single, bool unloadActive = false, bool network = false, float delay = 0f)
    {
        Utils.StartRoutine(LoadRoutine(sceneName, mode, unloadActive, network, delay));
    }

    private IEnumerator LoadRoutine(string sceneName, LoadSceneMode mode, bool unloadActive, bool network, float delay)
    {
        if (delay > 0f)
            yield return Utils.WaitForSeconds(delay);

        if (network && Utils.IsServer)
        {
            NetworkManager.Singleton.SceneManager.LoadScene(sceneName, mode);
            yield break;
        }

        // The active scene is captured before loading so that it can be unloaded once the new one
        // is active.
        Scene previous = SceneManager.GetActiveScene();
        SceneManager.LoadScene(sceneName, mode);
        yield return Utils.WaitUntilSceneIsLoadedRoutine(sceneName);
        // SetActiveScene needs a loaded scene, hence the wait above.
        SceneManager.SetActiveScene(SceneManager.GetSceneByName(sceneName));

        if (unloadActive && mode == LoadSceneMode.Additive)
            SceneManager.UnloadSceneAsync(previous);
    }
}
