/*
 * Shows one map from _gameScenes.AllMaps at a time, stepping forward or back with wrap-around. It
 * loads the shown map's scene either additively through NetworkSceneLoader or as a single scene.
 */
using NaughtyAttributes;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class Offline_Board : MonoBehaviour
{
    public GameScenes _gameScenes;
    public RawImage _image;
    public TMP_Text _name;

    public bool loadAdditive;

    /// <summary>
    /// Index of the shown map, shared by every method; RefreshView pulls it back into range after
    /// stepping.
    /// </summary>
    int i = 0;
    int maxScenes => _gameScenes.AllMaps.Count;

    private void Start()
    {
        RefreshView(i);
    }

    public void NextMap()
    {
        i++;
        RefreshView(i);
    }

    public void PreviousMap()
    {
        i--;
        RefreshView(i);
    }

    public void LoadMap()
    {
        // If the shown name is "Custom Layout", the scene comes from the loaded player layout
        // instead, and nothing loads when no layout exists.
        string sceneName = _gameScenes.AllMaps[i].SceneName;

        // If it's a layout, load overwrites sceneName
        if (_name.text == "Custom Layout")
        {
            if (PlayerLayout.ExistsAndLoaded == false)
            {
                Logger.LogError("[Offline_Board] PlayerLayout does not exist!");
                return;
            }

            sceneName = PlayerLayout.Instance.Layout.Environment;
        }

        if (loadAdditive)
        {
            NetworkSceneLoader.Instance.LoadLevel(sceneName, LoadSceneMode.Additive, false, false, 0.5f);
        }
        else
        {
            SceneManager.LoadScene(sceneName);
        }
    }

    public void RefreshView(int index)
    {
        // Wraps by one step only: with 3 maps, 3 becomes 0 and -1 becomes 2; other out-of-range
        // indexes pass through unchanged.
        if (index == maxScenes)
        {
            i = 0;
        }
        else if (index < 0)
        {
            i = maxScenes - 1;
        }

        _image.texture = _gameScenes.AllMaps[i].Texture;
        _name.text = _gameScenes.AllMaps[i].Name;
    }
}
