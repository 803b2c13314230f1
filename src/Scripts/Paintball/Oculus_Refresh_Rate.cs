using System;
using UnityEngine;

/// <summary>
/// This class is used to control the frame rate and Fixed Foveated Rendering (FFR) settings in the Oculus Quest.
/// It allows switching between default and power-saving settings.
/// </summary>
public class Oculus_Refresh_Rate : MonoBehaviour
{
    // Whether Fixed Foveated Rendering is enabled.
    public bool FFREnabled;

    // Whether to use Dynamic Fixed Foveated Rendering or not (FFRLevelHigh needs to be selected).
    public bool useDynamicFFR;

    // Default settings for refresh rate and FFR level.
    public Settings defaultSettings;

    // Eco mode settings for refresh rate and FFR level.
    public Settings ecoModeSettings;

    private void Start()
    {
        // The defaults are applied only after the delay given to Utils.WaitAndPerform, not at
        // Start itself.
        Utils.WaitAndPerform(2, () =>
        {
            ActivateSettings(defaultSettings);
        });
    }

    /// <summary>
    /// Activates the specified settings for the refresh rate and FFR level.
    /// </summary>
    private void ActivateSettings(Settings settings)
    {
        Logger.Log($"Activating Settings with refresh rate: {settings.RefreshRate}");
        // The FFR level is applied only when FFREnabled is set. Refresh rate and CPU/GPU levels
        // are always applied.
        if (FFREnabled)
        {
            OVRManager.foveatedRenderingLevel = settings.FFRLevel;

            // This class only ever turns dynamic FFR on. Switching to other settings does not turn
            // it off.
            if (useDynamicFFR)
            {
                OVRManager.useDynamicFoveatedRendering = true;
            }
        }

        OVRPlugin.systemDisplayFrequency = settings.RefreshRate;
        OVRManager.suggestedCpuPerfLevel = settings.SuggestedCPUPerfLevel;
        OVRManager.suggestedGpuPerfLevel = settings.SuggestedGPUPerfLevel;
    }

    /// <summary>
    /// Toggles the power-saving mode on or off based on the input.
    /// </summary>
    public void TogglePowerSave(bool ecoActive)
    {
        // Determine which settings to use based on the power-saving state.
        Settings settingToUse = ecoActive ? ecoModeSettings : defaultSettings;

        // Activate the chosen settings.
        ActivateSettings(settingToUse);
    }

    /// <summary>
    /// Defines and centralizes the settings used to control frame rate and FFR levels.
    /// This structure allows for easy customization and management of performance settings based on whether the game is in a high-performance or low-power state.
    /// </summary>
    [Serializable]
    public struct Settings
    {
        /// <summary>
        /// The target frame rate in frames per second (FPS).
        /// </summary>
        public float RefreshRate;

        /// <summary>
        /// The level of Fixed Foveated Rendering (FFR) to apply.
        /// </summary>
        public OVRManager.FoveatedRenderingLevel FFRLevel;

        /// <summary>
        /// Both are passed to OVRManager as suggestions on every ActivateSettings call.
        /// </summary>
        public OVRManager.ProcessorPerformanceLevel SuggestedCPUPerfLevel;
        public OVRManager.ProcessorPerformanceLevel SuggestedGPUPerfLevel;
    }
}
