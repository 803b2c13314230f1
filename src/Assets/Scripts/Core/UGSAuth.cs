/*
 * Keeps one instance of itself across scene loads, then initializes Unity Services if they are not
 * yet initialized and signs in anonymously if no one is signed in. Any failure in either step is
 * logged instead of being thrown.
 */
using System;
using Unity.Services.Authentication;
using Unity.Services.Core;
using UnityEngine;

// Signs the client in to Unity Gaming Services anonymously, once per app run.
public class UGSAuth : MonoBehaviour
{
    public static UGSAuth Instance { get; private set; }
    public static bool ExistsAndSignedIn => Instance != null && AuthenticationService.Instance.IsSignedIn;

    private void Awake()
    {
        // A second copy destroys its own object, so only the first instance signs in and stays
        // registered.
        if (Instance != null)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
        DontDestroyOnLoad(gameObject);
    }

    private async void Start()
    {
        try
        {
            // Each step is skipped when it is already done, so a later run does only the missing
            // step.
            if (UnityServices.State != ServicesInitializationState.Initialized)
            {
                await UnityServices.InitializeAsync();
            }

            if (!AuthenticationService.Instance.IsSignedIn)
            {
                await AuthenticationService.Instance.SignInAnonymouslyAsync();
            }
        }
        catch (Exception ex)
        {
            Logger.LogException(ex, nameof(UGSAuth));
        }
    }

    private void OnDestroy()
    {
        // Only the registered instance clears the static, so a destroyed duplicate leaves the live
        // instance registered.
        if (Instance == this)
        {
            Instance = null;
        }
    }
}
