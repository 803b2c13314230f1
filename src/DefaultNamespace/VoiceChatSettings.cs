/*
 * Drives the voice input device dropdown. After the Vivox login, either at once in Awake or
 * through the LoggedIn event, Load applies the saved input device and sets the output device named
 * by _noDevice. Once Load finishes, Update rebuilds the dropdown from the available input devices
 * every _refreshDelay seconds. Picking a different entry saves its name and switches the device,
 * and _settingDevice ignores further picks while a switch runs.
 */
using System.Threading.Tasks;
using TMPro;
using Unity.Services.Vivox;
using UnityEngine;

public class VoiceChatSettings : MonoBehaviour
{
	[SerializeField] private TMP_Dropdown _inputDropdown;
	[SnapRange(.5f, 5, .1f), SerializeField]
	private float _refreshDelay;
	
	private const string _logStart = "[VoiceChatSettings]";
	private const string _noDevice = "No Device";
	
	private float _passedTime;
	private bool _loaded;
	private bool _settingDevice;

	private bool SettingDevice => _settingDevice;

	private void Awake()
	{
		// If VoiceChat is missing or the platform is unsupported, no listener is added and no load
		// happens, so Update never refreshes.
		if (!VoiceChat.Exists)
			return;

		if (VoiceChat.PlatformNotSupported)
			return;
		
		_inputDropdown.onValueChanged.AddListener(UpdateInputDevice);

		if (VoiceChat.LoggedIn == false)
		{
			VivoxService.Instance.LoggedIn += OnLoggedIn;
		}
		else
		{
			Load();
		}
	}

	private void OnDestroy()
	{
		_inputDropdown.onValueChanged.RemoveListener(UpdateInputDevice);

		if (VivoxService.Instance != null)
		{
			VivoxService.Instance.LoggedIn -= OnLoggedIn;
		}
	}

	private void Update()
	{
		if (VoiceChat.PlatformNotSupported)
			return;
		
		if(!VoiceChat.LoggedIn)
			return;
		
		if (!_loaded)
			return;
		
		// The timer is reset by Refresh and by each successful device change, so a rebuild always
		// waits a full delay afterwards.
		if (_passedTime >= _refreshDelay)
		{
			Refresh();
		}
		else
		{
			_passedTime += Time.deltaTime;
		}
	}

	private void OnLoggedIn()
	{
		Load();
	}

	private void Refresh()
	{
		_passedTime = 0;
		UpdateDevicesDropdown();
	}

	private void Save(string device)
	{
		if (VoiceChat.PlatformNotSupported)
			return;

		if (!VoiceChat.LoggedIn)
			return;
		
		var type = GeneralSettings.VCInputDevice;
		DataSerializer.Save(type, device);
		
		Logger.Log($"{_logStart} [{nameof(Save)}] Type: {type}; Device: {device}");
		Logger.Log($"{_logStart} Saved!");
	}

	/// <summary>
	/// _loaded becomes true only after both awaits finish, which keeps Update from rebuilding the
	/// list mid-load. Without a saved value, the input device is left unchanged.
	/// </summary>
	private async void Load()
	{
		if (DataSerializer.TryLoadValue(GeneralSettings.VCInputDevice, out string savedDevice))
		{
			Logger.Log($"{_logStart} Loading input device {savedDevice}");
			await SetInputDevice(savedDevice);
		}

		Logger.Log($"{_logStart} Setting output device to {_noDevice}");
		await SetOutputDevice(_noDevice);
		_loaded = true;
	}

	/// <summary>
	/// The effective input device stays selected when it is still listed. If it is gone, index 0 is
	/// chosen, and since TMP_Dropdown raises onValueChanged when value changes, UpdateInputDevice
	/// may then switch to and save the first device. With no devices the list is empty and value is
	/// 0.
	/// </summary>
	private void UpdateDevicesDropdown()
	{
		// Save current selection
		var selectedDevice = VivoxService.Instance.EffectiveInputDevice.DeviceName;

		// Update list of options
		var dropdown = _inputDropdown;
		var options = dropdown.options;
		options.Clear();

		foreach (var device in VivoxService.Instance.AvailableInputDevices)
		{
			options.Add(new TMP_Dropdown.OptionData(device.DeviceName));
		}

		// Find index of selected option (the first option if the previous selection is gone)
		var selectedDeviceIndex = 0;
		for (int i = 0; i < options.Count; i++)
		{
			if (options[i].text != selectedDevice) continue;
			selectedDeviceIndex = i;
			break;
		}

		// Update list options and selected option
		dropdown.options = options;
		dropdown.value = selectedDeviceIndex;
	}

	private void UpdateInputDevice(int value)
	{
		if (!VoiceChat.LoggedIn)
		{
			Logger.LogError($"{_logStart} Not logged in. Active device can't be changed", this);
			return;
		}

		if (SettingDevice)
			return;

		var current = VivoxService.Instance.EffectiveInputDevice.DeviceName;
		var selected = _inputDropdown.options[value].text;
		
		// Skipping an unchanged selection also absorbs the value changes made by
		// UpdateDevicesDropdown when the device is still present.
		if (selected == current)
			return;
		
		Save(selected);
		SetInputDevice(selected);
	}

	private async Task SetInputDevice(string deviceName)
	{
		_settingDevice = true;
		// If no device has exactly this name, nothing changes and the flag is cleared.
		if (VoiceChat.Instance.TryFindInputDevice(deviceName, exactName: true, out var device))
		{
			await VoiceChat.Instance.SetAudioDevices(targetInput: device);
			_passedTime = 0;
		}
		_settingDevice = false;
	}

	private async Task SetOutputDevice(string deviceName)
	{
		if (VoiceChat.Instance.TryFindOutputDevice(deviceName, exactName: true, out var device))
		{
			await VoiceChat.Instance.SetAudioDevices(targetOutput: device);
			_passedTime = 0;
		}
	}
}
