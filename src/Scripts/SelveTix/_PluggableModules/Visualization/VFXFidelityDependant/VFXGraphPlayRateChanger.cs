/*
 * Applies _playRate to the VisualEffect once at start in builds, and every frame in the editor,
 * including edit mode, so inspector changes show at once.
 */
using UnityEngine;
using UnityEngine.VFX;

[ExecuteInEditMode]
[RequireComponent(typeof(VisualEffect))]
public class VFXGraphPlayRateChanger : MonoBehaviour
{
    [SerializeField] private float _playRate;
    [SerializeField] private VisualEffect _effect;

    private void OnValidate()
    {
        if (_effect == null)
        {
            _effect = GetComponent<VisualEffect>();
        }
    }

    private void Start()
    {
        _effect.playRate = _playRate;
    }

    private void Update()
    {
        if (Application.isEditor)
        {
            _effect.playRate = _playRate;
        }
    }
}
