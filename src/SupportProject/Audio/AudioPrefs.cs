/*
 * Restores and saves the master, music and SFX volume choices; each is shown as a group of toggles
 * mapped to fixed mixer values. Awake lets every child ToggleGroup be all off. Start then waits,
 * wires each toggle to its exposed mixer parameter, waits again and applies the saved choices,
 * after which the groups stop allowing switch-off. Turning a toggle on sets its Value on the mixer
 * and saves it under the group's GeneralSettings key.
 */
using System.Collections.Generic;
using System.Collections;
using UnityEngine.UI;
using UnityEngine.Audio;
using UnityEngine;

public class AudioPrefs : MonoBehaviour
{
    [System.Serializable]
    public class Settings
    {
        public GeneralSettings SettingsType;
        public List<SettingToggle> Toggles = new();

        public void Init(AudioMixer mixer, string param)
        {
            for(int i = 0; i < Toggles.Count; i++)
            {
                Toggles[i].Init(mixer, param, SettingsType);
            }
        }

        public void Load()
        {
            // Without a saved value, the toggles are left untouched.
            if(DataSerializer.TryLoadValue(SettingsType, out int value))
            {
                for(int i = 0; i < Toggles.Count; i++)
                {
                    bool newVal = Toggles[i].Value == value;

                    // Setting isOn to its current value raises no onValueChanged. So an already-on
                    // match gets OnValueChanged called directly, and the saved level still reaches
                    // the mixer; off toggles return at once there.
                    if(Toggles[i].Toggle.isOn == newVal)
                    {
                        Toggles[i].OnValueChanged(newVal);
                    }

                    Toggles[i].Toggle.isOn = newVal;
                }
            }
        }

        public void Dispose()
        {
            for(int i = 0; i < Toggles.Count; i++)
            {
                Toggles[i].Dispose();
            }
        }
    }

    [System.Serializable]
    public class SettingToggle
    {
        public Toggle Toggle;
        public int Value;

        private GeneralSettings _setting;
        private AudioMixer _mixer;
        private string _targetParam;

        public void Init(AudioMixer target, string param, GeneralSettings settingType)
        {
            _mixer = target;
            _targetParam = param;
            _setting = settingType;

            Toggle.onValueChanged.AddListener(OnValueChanged);
        }

        public void Dispose()
        {
            Toggle.onValueChanged.RemoveListener(OnValueChanged);
        }

        public void OnValueChanged(bool value)
        {
            // Switching off does nothing; the toggle turned on in the same group does the work.
            if(!value)
                return;

            // Skips the write and save when the mixer already holds this value, e.g. Value -20
            // with the parameter already at -20.
            if(_mixer.GetFloat(_targetParam, out float currentVolume) && currentVolume == Value)
                return;

            _mixer.SetFloat(_targetParam, Value);
            DataSerializer.Save(_setting, Value);

            Logger.Log($"{_logStart} {_setting} changed to {Value}");
        }
    }

    [SerializeField] private AudioMixer _mixer;
    [SerializeField] private Settings _masterSettings;
    [SerializeField] private Settings _musicSettings;
    [SerializeField] private Settings _sfxSettings;

    private const string _logStart = "[AudioPrefs]";
    private ToggleGroup[] _toggleGroups;

    private void Awake()
    {
        _toggleGroups = GetComponentsInChildren<ToggleGroup>();

        for(int i = 0; i < _toggleGroups.Length; i++)
        {
            _toggleGroups[i].allowSwitchOff = true;
        }
    }

    private IEnumerator Start()
    {
        yield return Utils.WaitForSeconds(1);

        Init();

        yield return Utils.WaitForSeconds(1);

        Load();

    }

    private void Init()
    {
        _masterSettings.Init(_mixer, "MasterVolume");
        _musicSettings.Init(_mixer, "MusicVolume");
        _sfxSettings.Init(_mixer, "SFXVolume");
    }

    private void Load()
    {
        _masterSettings.Load();
        _musicSettings.Load();
        _sfxSettings.Load();

        for(int i = 0; i < _toggleGroups.Length; i++)
        {
            // From here on, a player cannot switch a group's active toggle off.
            _toggleGroups[i].allowSwitchOff = false;
        }
    }

    private void OnDestroy()
    {
        _masterSettings.Dispose();
        _musicSettings.Dispose();
        _sfxSettings.Dispose();
    }
}
