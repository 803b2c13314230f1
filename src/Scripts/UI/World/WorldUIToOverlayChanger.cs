/*
 * On start, gives every UI graphic and TextMeshPro text under this object its own copy of its
 * rendering material, with the shader's GUI depth test set to the chosen comparison. The default,
 * Always, draws world-space UI regardless of depth. Components whose material is null are skipped.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using TMPro;

public class WorldUIToOverlayChanger : MonoBehaviour
{
    [SerializeField] private CompareFunction _desiredUIComparison = CompareFunction.Always;

    private const string _shaderTestMode = "unity_GUIZTestMode";

    private Graphic[] _uiToChange;

    private TMP_Text[] _textUIToChange;

    private void Start()
    {
        _uiToChange = GetComponentsInChildren<Graphic>();

        _textUIToChange = GetComponentsInChildren<TMP_Text>();

        foreach (Graphic ui in _uiToChange)
        {
            Material uiMat = ui.materialForRendering;
            if (uiMat == null)
            {
                continue;
            }

            // The material is copied so that the shared material, and any other UI using it, keeps
            // its own depth test.
            Material newMat = new Material(uiMat);
            
            newMat.SetInt(_shaderTestMode, (int)_desiredUIComparison);
            
            ui.material = newMat;
        }

        foreach (TMP_Text tmpUI in _textUIToChange)
        {
            Material uiMat = tmpUI.fontMaterial;
            if (uiMat == null)
            {
                continue;
            }

            Material newMat = new Material(uiMat);
            
            newMat.SetInt(_shaderTestMode, (int)_desiredUIComparison);
            
            tmpUI.fontMaterial = newMat;
        }
    }
}
