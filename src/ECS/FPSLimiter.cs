/*
 * Caps the engine frame rate to the inspector value (10 to 120) in Awake, then logs the resulting
 * target in Start.
 */
using UnityEngine;

public class FPSLimiter : MonoBehaviour
{
    [SerializeField, Range(10, 120)] private int _targetFrameRate;

    private void Awake()
    {
        SetupFramerate(_targetFrameRate);
    }

    private void Start()
    {
        Logger.Log($"[{nameof(FPSLimiter)}] TARGET FPS: {Application.targetFrameRate}");
    }

    private void SetupFramerate(int frameRate)
    {
        Application.targetFrameRate = frameRate;
    }
}
