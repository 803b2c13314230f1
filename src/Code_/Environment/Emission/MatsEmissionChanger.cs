/*
 * Switches the emission of a set of shared materials on or off each time a scene loads, on clients
 * only: emission stays lit in the listed scenes and is blacked out elsewhere. Start subscribes to
 * sceneLoaded and runs the check once for the scene that is already active. ChangeEmissionByScene
 * picks the state by scene name. ChangeEmission applies it one frame later, using colours cached
 * in a static dictionary that keeps the first colour seen for each material.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

public class MatsEmissionChanger : MonoBehaviour
{
    [SerializeField] private List<TargetMaterial> _materials = new List<TargetMaterial>();
    [SerializeField] private List<TargetScene> _emissionEnabledLevels = new List<TargetScene>();

    private const string _logStart = "[MatsEmissionChanger]";
    private int _colorParamId;
    /// <summary>
    /// Static, so the first emission colour read for each material outlives this component. Later
    /// reads are skipped, so the black written for disabled scenes never replaces the cached
    /// colour.
    /// </summary>
    private static readonly Dictionary<Material, Color> _originalColors = new Dictionary<Material, Color>();

    private void Start()
    {
        if (Utils.IsServer)
            return;

        _colorParamId = Shader.PropertyToID("_EmissionColor");
        SceneManager.sceneLoaded += OnSceneLoaded;
        // sceneLoaded does not fire for the scene that is already open, so that scene is handled
        // here directly.
        OnSceneLoaded(SceneManager.GetActiveScene(), LoadSceneMode.Single);
    }

    private void OnDestroy()
    {
        // Leaves every listed material with a black emission colour when this component is
        // destroyed.
        for (int i = 0; i < _materials.Count; i++)
        {
            int id = i;
            Color color = Color.black;
            _materials[id].Material.SetColor(_colorParamId, color);
        }
    }

    private void OnSceneLoaded(Scene scene, LoadSceneMode loadMode)
    {
        ChangeEmissionByScene(scene);
    }

    private void ChangeEmissionByScene(Scene scene)
    {
        bool state = false;
        for (int i = 0; i < _emissionEnabledLevels.Count; i++)
        {
            if (_emissionEnabledLevels[i].Scene == scene.name)
            {
                state = true;
                break;
            }
        }
        Logger.Log($"{_logStart} Scene {scene.name} loaded! Materials emission target state: {state}");
        ChangeEmission(state);
    }

    private void ChangeEmission(bool state)
    {
        for (int i = 0; i < _materials.Count; i++)
        {
            // curId copies i because a for-loop variable is shared across iterations; each
            // deferred callback must read its own index.
            int curId = i;

            // The keyword is turned off at once and turned back on inside the callback one frame
            // later, together with the new colour.
            _materials[curId].Material.DisableKeyword("_EMISSION");
            if (!_originalColors.ContainsKey(_materials[curId].Material))
                _originalColors[_materials[curId].Material] = _materials[curId].Material.GetColor(_colorParamId);
            Utils.W1Frame(() =>
            {
                _materials[curId].Material.EnableKeyword("_EMISSION");
                if (!state)
                {
                    _materials[curId].Material.SetColor(_colorParamId, Color.black);
                }
                else
                {
                    _materials[curId].Material.SetColor(_colorParamId, _originalColors[_materials[curId].Material]);
                }
            });
        }
    }

    [Serializable]
    public class TargetMaterial
    {
        public Material Material;
    }

    [Serializable]
    public class TargetScene
    {
        [Scene]
        public string Scene;
    }
}
