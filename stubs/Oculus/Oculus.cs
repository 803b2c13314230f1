// Stand-in for the Meta/Oculus XR SDK (global OVRManager, OVRPlugin; Oculus.Haptics): settings kept as values, no headset present.
using UnityEngine;

/// <summary>
/// No headset exists: OVRPlugin.initialized is always false, the settings are plain stored values
/// with no effect, and HapticClipPlayer.Play only records its controller in LastPlayedOn.
/// </summary>
public class OVRManager : MonoBehaviour
{
    public enum FoveatedRenderingLevel
    {
        Off,
        Low,
        Medium,
        High,
        HighTop
    }

    public enum ProcessorPerformanceLevel
    {
        PowerSavings,
        SustainedLow,
        SustainedHigh,
        Boost
    }

    public static OVRManager instance { get; private set; }
    public static FoveatedRenderingLevel foveatedRenderingLevel { get; set; }
    public static bool useDynamicFoveatedRendering { get; set; }
    public static ProcessorPerformanceLevel suggestedCpuPerfLevel { get; set; } = ProcessorPerformanceLevel.SustainedLow;
    public static ProcessorPerformanceLevel suggestedGpuPerfLevel { get; set; } = ProcessorPerformanceLevel.SustainedLow;

    public OVRPlugin.LayerSharpenType sharpenType { get; set; }

    private void Awake()
    {
        instance = this;
    }
}

public static class OVRPlugin
{
    public enum LayerSharpenType
    {
        None,
        Normal,
        Quality,
        Automatic
    }

    public static bool initialized => false;
    public static float systemDisplayFrequency { get; set; } = 72f;
}

namespace Oculus.Haptics
{
    public enum Controller
    {
        Left,
        Right,
        Both
    }

    public class HapticClip : ScriptableObject
    {
    }

    public class HapticClipPlayer
    {
        public HapticClip Clip { get; }
        public Controller? LastPlayedOn { get; private set; }

        public HapticClipPlayer(HapticClip clip)
        {
            Clip = clip;
        }

        public void Play(Controller controller) => LastPlayedOn = controller;
    }
}
