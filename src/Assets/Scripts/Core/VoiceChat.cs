/*
 * Keeps one persistent voice chat object that logs into Vivox after the game's Auth login finishes
 * and logs out on Auth logout or on quit. A login initializes Unity Services if needed, signs in
 * anonymously when not yet authorized, then initializes and logs into Vivox; failures are logged,
 * not thrown. Because PlatformNotSupported returns true, Start disposes at once and never
 * subscribes to the Auth events.
 */
using System.Threading.Tasks;
using Unity.Services.Authentication;
using Unity.Services.Vivox;
using UnityEngine;
using Unity.Services.Core;
using UnityEngine.Events;

public class VoiceChat : MonoBehaviour
{
    public static VoiceChat Instance { get; private set; }
    public static bool Exists => Instance != null && VivoxService.Instance != null;

    public static bool PlatformNotSupported
    {
        get
        {
            return true;
        }
    }

    /// <summary>
    /// LoggedIn checks Exists first, so the Vivox instance is never read when it is null.
    /// </summary>
    public static bool LoggedIn => Exists && UGSAuth.ExistsAndSignedIn && VivoxService.Instance.IsLoggedIn;
    public bool Disposed => _disposed;
    public bool HasActiveChannels => VivoxService.Instance.ActiveChannels.Count > 0;
    const string _logStart = "[VoiceChat]";

    bool _disposed;

    private void Awake()
    {
        // A second VoiceChat destroys its whole GameObject, which leaves the first as the only
        // instance; the first one survives scene loads.
        if (Instance != null)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
        DontDestroyOnLoad(gameObject);
    }

    void Start()
    {
        if (PlatformNotSupported)
        {
            Logger.LogError($"[VoiceChat] this platfom is not supported!", this);
            Dispose();
            return;
        }

        Auth.Instance.LogoutHappened += OnXsollaLogoutHappened;
        Auth.Instance.LoginFinished += OnXsollaLoginFinished;
    }

    void OnApplicationQuit()
    {
        if (Instance == this)
        {
            Dispose();
        }
    }

    private void Dispose()
    {
        // _disposed is set before anything else, so Disposed reports true even when the Vivox
        // logout below is skipped.
        _disposed = true;
        
        Auth.Instance.LogoutHappened -= OnXsollaLogoutHappened;
        Auth.Instance.LoginFinished -= OnXsollaLoginFinished;

        if (PlatformNotSupported)
        {
            return;
        }

        VivoxService.Instance?.LogoutAsync();
    }

    async void OnXsollaLoginFinished()
    {
        // InitVoice runs only when the Unity Authentication session is not yet authorized; an
        // authorized session returns here without touching Vivox.
        if (AuthenticationService.Instance.IsAuthorized)
        {
            return;
        }

        Logger.Log($"[VoiceChat] InitVoice started");
        await InitVoice();
        Logger.Log($"[VoiceChat] InitVoice finished");
    }

    void OnXsollaLogoutHappened()
    {
        if (VivoxService.Instance != null && VivoxService.Instance.IsLoggedIn)
        {
            VivoxService.Instance.LogoutAsync();
        }
    }

    private async Task InitVoice()
    {
        try
        {
            if (UnityServices.State != ServicesInitializationState.Initialized)
            {
                await UnityServices.InitializeAsync();
            }

            if (!AuthenticationService.Instance.IsAuthorized)
            {
                // The cached session token is cleared before the anonymous sign-in, so the sign-in
                // starts a new session instead of restoring a saved one.
                AuthenticationService.Instance.ClearSessionToken();
                await AuthenticationService.Instance.SignInAnonymouslyAsync();
            }

            // Vivox is initialized after Unity Services and sign-in and before LoginAsync. An
            // exception at any step skips the steps after it.
            await VivoxService.Instance.InitializeAsync();
            await VivoxService.Instance.LoginAsync();
        }
        catch (System.Exception ex)
        {
            Logger.LogException(ex, nameof(InitVoice));
        }
    }

    public async Task SetAudioDevices(VivoxInputDevice targetInput = null, VivoxOutputDevice targetOutput = null)
    {
        Logger.Log($"[VoiceChat] [SetAudioDevices]");
        // Either device may be null, which leaves that side unchanged; the input change is awaited
        // before the output is set.
        if (targetInput != null)
        {
            await VivoxService.Instance.SetActiveInputDeviceAsync(targetInput);
        }

        if (targetOutput != null)
        {
            await VivoxService.Instance.SetActiveOutputDeviceAsync(targetOutput);
        }
    }


    public bool TryFindInputDevice(string name, bool exactName, out VivoxInputDevice inputDevice)
    {
        Logger.Log($"[VoiceChat] [TryFindInputDevice] {name}");
        inputDevice = null;

        // Returns the first matching device in AvailableInputDevices order. With exactName false
        // the match is a case-sensitive substring test, so "USB" finds "USB Headset" but not "usb
        // mic". When nothing matches, the out value stays null and the method returns false.
        var devices = VivoxService.Instance.AvailableInputDevices;

        foreach (var device in devices)
        {
            Logger.Log($"[VoiceChat] Comparing {name} and {device.DeviceName}");
            bool found = false;

            if (exactName)
            {
                found = device.DeviceName == name;
            }
            else
            {
                found = device.DeviceName.Contains(name);
            }

            if (found)
            {
                Logger.Log($"[VoiceChat] Device {name} found!");
                inputDevice = device;
                return true;
            }
        }

        return false;
    }

    public bool TryFindOutputDevice(string name, bool exactName, out VivoxOutputDevice outputDevice)
    {
        Logger.Log($"[VoiceChat] [TryFindOutputDevice] {name}");

        outputDevice = null;

        // Same matching rules as TryFindInputDevice, applied to the output device list.
        var devices = VivoxService.Instance.AvailableOutputDevices;
        foreach (var device in devices)
        {
            Logger.Log($"[VoiceChat] Comparing {name} and {device.DeviceName}");
            bool found = false;

            if (exactName)
            {
                found = device.DeviceName == name;
            }
            else
            {
                found = device.DeviceName.Contains(name);
            }

            if (found)
            {
                Logger.Log($"[VoiceChat] Device {name} found!");
                outputDevice = device;
                return true;
            }
        }

        return false;
    }
}
