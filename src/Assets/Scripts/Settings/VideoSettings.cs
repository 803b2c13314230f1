/*
 * Drives the headset video options from UI toggles. Each toggle list pairs a toggle with the value
 * it stands for, Load turns on the toggle that matches each saved value, and the public Change
 * methods apply a new setting, skip it when it is already active and save it through
 * DataSerializer. Awake lets every child ToggleGroup have all its toggles off, and Start turns
 * that back off after Load, so loading can clear toggles freely. Start also applies the CPU and
 * GPU performance levels set in the inspector.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class VideoSettings : MonoBehaviour
{
    [System.Serializable]
    public struct SettingToggle
    {
        public Toggle Toggle;
        public int Value;
    }

    [System.Serializable]
    public struct SharpenToggle
    {
        public Toggle Toggle;
        public bool Value;
    }

    public List<SettingToggle> FidelityToggles = new();
    public List<SettingToggle> FFRToggles = new();
    public List<SettingToggle> FPSToggles = new();
    public List<SharpenToggle> SharpenToggles = new();

    public OVRManager.ProcessorPerformanceLevel TargetCPUPerfLevel;
    public OVRManager.ProcessorPerformanceLevel TargetGPUPerfLevel;

    const string _logStart = "[VideoSettings]";
    UnityEngine.UI.ToggleGroup[] _toggleGroups;

    void Awake()
    {
        _toggleGroups = GetComponentsInChildren<ToggleGroup>();
        for (int i = 0; i < _toggleGroups.Length; i++)
        {
            _toggleGroups[i].allowSwitchOff = true;
        }
    }

    void Start()
    {
        OVRManager.suggestedCpuPerfLevel = this.TargetCPUPerfLevel;
        OVRManager.suggestedGpuPerfLevel = TargetGPUPerfLevel;
        
        Logger.Log($"{_logStart} Default cpu level: {(int)OVRManager.suggestedCpuPerfLevel}");
        Logger.Log($"{_logStart} Default gpu level: {(int)OVRManager.suggestedGpuPerfLevel}");

        Load();

        for (int i = 0; i < _toggleGroups.Length; i++)
        {
            _toggleGroups[i].allowSwitchOff = false;
        }
    }

    private void Load()
    {
        // With no saved value the toggles keep their current state; with a saved value that no
        // toggle carries, every toggle in that list ends up off.
        if(DataSerializer.TryLoadValue(GeneralSettings.Fidelity, out int fidelityId))
        {
            for (int i = 0; i < FidelityToggles.Count; i++)
            {
                var value = FidelityToggles[i].Value == fidelityId;
                FidelityToggles[i].Toggle.isOn = value;
            }
        }

        if(DataSerializer.TryLoadValue(GeneralSettings.FFR, out int ffrId))
        {
            for (int i = 0; i < FFRToggles.Count; i++)
            {
                var value = FFRToggles[i].Value == ffrId;
                FFRToggles[i].Toggle.isOn = value;
            }
        }

        if(DataSerializer.TryLoadValue(GeneralSettings.FPS, out int fpsId))
        {
            for (int i = 0; i < FPSToggles.Count; i++)
            {
                var value = FPSToggles[i].Value == fpsId;
                FPSToggles[i].Toggle.isOn = value;
            }
        }

        if(DataSerializer.TryLoadValue(GeneralSettings.Sharpen, out bool sharpen))
        {
            for (int i = 0; i < SharpenToggles.Count; i++)
            {
                var value = SharpenToggles[i].Value == sharpen;
                SharpenToggles[i].Toggle.isOn = value;
            }
        }
    }

    public void ChangeFidelity(int id)
    {
        // The second argument of SetQualityLevel also applies expensive changes such as
        // anti-aliasing; the early return avoids repeating that and saving an unchanged level
        // again.
        if (QualitySettings.GetQualityLevel() == id) return;
        
        QualitySettings.SetQualityLevel(id, true);
        Logger.Log($"{_logStart} Changing quality level to {id}");
        DataSerializer.Save(GeneralSettings.Fidelity, id);
    }

    public void ChangeFoveation(int id)
    {
        // The int is cast straight to the foveation enum, so toggle values must match that enum's
        // numeric values.
        var level = (OVRManager.FoveatedRenderingLevel)id;
        if(OVRManager.foveatedRenderingLevel == level) return;
        
        OVRManager.foveatedRenderingLevel = level;
        Logger.Log($"{_logStart} Changing ffr to {level}");
        DataSerializer.Save(GeneralSettings.FFR, id);
    }

    public void ChangeSharpen(bool on)
    {
        // Before OVRPlugin is initialized, only the choice is saved; the sharpen type itself is
        // not changed here.
        if(!OVRPlugin.initialized)
        {
            DataSerializer.Save(GeneralSettings.Sharpen, on);
            return;
        }

        var sharpenType = on ? OVRPlugin.LayerSharpenType.Normal : OVRPlugin.LayerSharpenType.None;
        if(OVRManager.instance.sharpenType == sharpenType) return;
        
        OVRManager.instance.sharpenType = sharpenType;
        Logger.Log($"{_logStart} Changing sharpen to {OVRManager.instance.sharpenType}");
        DataSerializer.Save(GeneralSettings.Sharpen, on);
    }

    public void ChangeFPS(int fps)
    {
        // The early return compares only Application.targetFrameRate, so the display frequency is
        // written only when the target frame rate changes.
        if(Application.targetFrameRate == fps) return;
        
        Application.targetFrameRate = fps;
        OVRPlugin.systemDisplayFrequency = fps;

        Logger.Log($"{_logStart} Changing FPS to {Application.targetFrameRate}");
        DataSerializer.Save(GeneralSettings.FPS, fps);
    }
}
