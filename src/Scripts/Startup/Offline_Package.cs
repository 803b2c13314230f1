using UnityEngine;

/// <summary>
/// The Offline_Package script is used to dispose of objects that are only needed in offline mode.
/// It destroys the game object to free up unused resources and optimize the performance of the game.
/// </summary>
public class Offline_Package : MonoBehaviour
{
    private void Awake()
    {
        // The object survives only when offline and no layout editor scene is loaded.
        if (Utils.IsOnline || LayoutEditor.SceneLoaded())
        {
            Dispose();
        }
    }

    /// <summary>
    /// Disposes of the game object by destroying it.
    /// </summary>
    public void Dispose()
    {
        Destroy(gameObject);
    }
}
