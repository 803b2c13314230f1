/*
 * Loads the scene named in _targetScene, either additively through NetworkSceneLoader or as a
 * single replacing load through Unity's SceneManager, depending on loadAdditive.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

public class SceneLoader : MonoBehaviour
{
    [SerializeField, Scene]
    private string _targetScene;

    public bool loadAdditive;

    public void Load()
    {
        if (loadAdditive)
        {
            NetworkSceneLoader.Instance.LoadLevel(_targetScene, LoadSceneMode.Additive);
        }
        else
        {
            SceneManager.LoadScene(_targetScene);
        }
    }
}
