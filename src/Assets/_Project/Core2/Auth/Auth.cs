/*
 * Keeps one Xsolla login session alive across scenes and turns it into readiness events. Logging
 * in adds a UserAttributes component, then requests user info and attributes separately;
 * TryInitialize waits for both, quits if the user is banned, raises LoginFinished and
 * _authInitialized, and writes a PresenceInfo attribute pairing the last login with the master
 * server user id. Failed requests refresh the token on InvalidToken or UnknownError and retry
 * every second while still logged in, and a second failed refresh logs out. Loading the boot scene
 * logs out anonymous users, and loading the playground scene refreshes attributes.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using MasterServerToolkit.Utils;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using Xsolla.Auth;
using Xsolla.Core;
using Xsolla.Demo;
using Xsolla.UserAccount;
using MasterServerToolkit.MasterServer;
using UserAttributes = Xsolla.Demo.UserAttributes;

public class Auth : MonoBehaviour
{
    /// <summary>
    /// Inspector-assigned events, each raised with true: on login, when TryInitialize completes, on
    /// logout, and after each successful attribute fetch.
    /// </summary>
    [SerializeField] private GameEvent _loginHappened;
    [SerializeField] private GameEvent _authInitialized;
    [SerializeField] private GameEvent _logoutHappened;
    [SerializeField] private GameEvent _attributesRefreshed;

    [Scene]
    [SerializeField] private string _boot;
    [SerializeField, Scene] private string _playground;

    public static Auth Instance
    {
        get;
        private set;
    }

    public static bool ExistsAndLoggedIn => Instance != null && Instance.LoggedIn;

    public static bool ExistsAndInitialized => Instance != null && Instance.Initialized;

    /// <summary>
    /// Login state comes from whether a saved Xsolla token exists, not from _initialized, so
    /// LoggedIn can be true while user info and attributes are still loading.
    /// </summary>
    public bool LoggedIn => XsollaToken.Exists;

    public bool Initialized => _initialized;

    public UserInfo UserInfo => _userInfo;

    public event UnityAction<UserInfo> UserInfoAvailable;
    public event UnityAction LoginFinished;
    public event UnityAction LogoutHappened;

    private const string _logStart = "[Auth]";

    private UserInfo _userInfo;
    /// <summary>
    /// Set only by an attribute fetch started with initialize true; TryInitialize needs it together
    /// with _userInfo.
    /// </summary>
    private bool _userAttributesUpdated;
    private bool _initialized;

    private void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
            DontDestroyOnLoad(gameObject);
        }
        else
        {
            if (Instance != this)
            {
                Destroy(gameObject);
                return;
            }
        }
    }

    private void Start()
    {
        // Subscribed in Start and removed in OnDestroy; OnSceneLoaded dispatches by comparing the
        // loaded scene's name with the two inspector scene names.
        SceneManager.sceneLoaded += OnSceneLoaded;
    }

    private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        if (scene.name == _boot)
        {
            OnBootLoaded();
        }
        else if (scene.name == _playground)
        {
            OnPlaygroundLoaded();
        }
    }

    private void OnBootLoaded()
    {
        // Before initialization UserInfo may still be null, so the anonymous check waits until
        // TryInitialize has run; an initialized anonymous user returning to the boot scene is
        // logged out.
        if (!_initialized)
        {
            return;
        }

        if (UserInfo.is_anonymous == true)
        {
            LogOut();
        }
    }

    private void OnPlaygroundLoaded()
    {
        if (!LoggedIn)
        {
            return;
        }

        // Runs with initialize false, so it refreshes attributes and raises _attributesRefreshed
        // without touching initialization state.
        UpdateAttributes();
    }

    private void OnDestroy()
    {
        SceneManager.sceneLoaded -= OnSceneLoaded;
    }

    public void LogIn()
    {
        // An existing UserAttributes means a login is in progress or done, so a second LogIn call
        // does nothing until LogOut destroys it.
        if (MonoSingleton<UserAttributes>.IsExist)
        {
            return;
        }

        Logger.Log($"{_logStart} <color=green>LOGIN</color>", this);
        gameObject.AddComponent<UserAttributes>();

        // The info and attribute requests are deferred through Utils.W2Frames and complete
        // independently; whichever finishes second lets TryInitialize proceed.
        Utils.W2Frames(() =>
        {
            GetPlayerInfo();
            UpdateAttributes(initialize: true);
        });

        // Raised at once, before user info or attributes have arrived; listeners that need them
        // should wait for _authInitialized.
        _loginHappened.Raise(true);
        ShowToken();
    }

    public void ShowToken()
    {
        string accessToken = XsollaToken.AccessToken;
        string refreshToken = XsollaToken.RefreshToken;
        Debug.Log("AccessToken " + (string.IsNullOrEmpty(accessToken) ? "missing" : "present"));
        Debug.Log("RefreshToken " + (string.IsNullOrEmpty(refreshToken) ? "missing" : "present"));
    }

    public void LogOut()
    {
        Logger.Log($"{_logStart} <color=red>LOGOUT</color>", this);

        // Deleting the token makes LoggedIn false, which makes every pending request callback and
        // retry below return early.
        XsollaToken.DeleteSavedInstance();
        _initialized = false;
        _userInfo = null;
        _userAttributesUpdated = false;

        if (MonoSingleton<UserAttributes>.IsExist)
        {
            Destroy(MonoSingleton<UserAttributes>.Instance);
        }

        LogoutHappened?.Invoke();
        _logoutHappened.Raise(true);
    }

    private void GetPlayerInfo()
    {
        XsollaAuth.GetUserInfo(info =>
        {
            // A logout while the request was in flight drops the result.
            if (!LoggedIn)
            {
                return;
            }

            _userInfo = info;

            Logger.Log($"{_logStart} Player info successfully initialized!", this);
            Logger.Log($"{_logStart} Player id: {_userInfo.id}; Nickname: {_userInfo.nickname}", this);
            Logger.Log($"{_logStart} Player last login: {_userInfo.last_login}", this);

            UserInfoAvailable?.Invoke(_userInfo);

            TryInitialize();
        },
        error =>
        {
            if (!LoggedIn)
            {
                return;
            }

            Logger.LogError($"{_logStart} Failed to get player info! {error}", this);

            // Token-type errors refresh the token first and retry one second after a successful
            // refresh; other errors just retry after one second, and the loop continues until a
            // request succeeds or the user logs out.
            if (error.ErrorType == ErrorType.InvalidToken || error.ErrorType == ErrorType.UnknownError)
            {
                RefreshToken(RetryLater);
                return;
            }

            RetryLater();

            void RetryLater()
            {
                Utils.WaitAndPerform(1f, () =>
                {
                    GetPlayerInfo();
                });
            }
        });
    }

    private void UpdateAttributes(bool initialize = false)
    {
        // An update already running is not doubled; this request is skipped.
        if (MonoSingleton<UserAttributes>.Instance.UpdateInProgress)
        {
            return;
        }

        MonoSingleton<UserAttributes>.Instance.UpdateAttributes(
        () =>
        {
            if (!LoggedIn)
            {
                return;
            }

            Logger.Log($"{_logStart} Player attributes successfully received!", this);

            _attributesRefreshed.Raise(true);

            // Only the login-time fetch counts toward initialization.
            if (initialize)
            {
                _userAttributesUpdated = true;
                TryInitialize();
            }
        },
        error =>
        {
            if (!LoggedIn)
            {
                return;
            }

            Logger.LogError($"{_logStart} Failed to get player attributes! {error}", this);


            if (error.ErrorType == ErrorType.InvalidToken || error.ErrorType == ErrorType.UnknownError)
            {
                RefreshToken(RetryLater);
                return;
            }

            RetryLater();

            void RetryLater()
            {
                Utils.WaitAndPerform(1f, () =>
                {
                    UpdateAttributes(initialize);
                });
            }
        });
    }

    /// <summary>
    /// Called from both request callbacks; it proceeds once, when _userInfo is set and the initial
    /// attribute fetch has finished, in either order.
    /// </summary>
    private void TryInitialize()
    {
        if (_initialized)
        {
            return;
        }

        if (_userInfo == null)
        {
            return;
        }

        if (!_userAttributesUpdated)
        {
            return;
        }

        // A banned user quits the application instead of completing initialization.
        if (_userInfo.ban != null)
        {
            Logger.Log($"[Auth] Application.Quit()!");
            Application.Quit();
            return;
        }

        _initialized = true;

        LoginFinished?.Invoke();
        _authInitialized.Raise(true);

        // Presence is written right after initialization; if the master server is not connected
        // yet or has no user id, this call writes nothing.
        UpdateUserConnectionInfo();
    }

    /// <summary>
    /// Tries the refresh twice with the same onSuccess; onError runs only after the second failure,
    /// before LogOut clears the session.
    /// </summary>
    public void RefreshToken(Action onSuccess, Action<Error> onError = null)
    {
        Logger.Log($"{_logStart} Invalid token detected. Refreshing!", this);
        XsollaAuth.RefreshToken(onSuccess, error =>
        {
            Logger.LogError($"{_logStart} Failed to refresh invalid token! {error}", this);
            XsollaAuth.RefreshToken(onSuccess, wrongError =>
            {
                onError?.Invoke(wrongError);
                Logger.LogError($"{_logStart} Failed to refresh invalid token 2nd time! {wrongError}", this);
                Logger.LogError($"{_logStart} Need to logout!", this);
                LogOut();
            });
        });
    }

    /// <summary>
    /// Changes only the cached UserInfo; nothing is sent to the server.
    /// </summary>
    public void UpdateUserInfoNickname(string nickname)
    {
        _userInfo.nickname = nickname;
    }

    /// <summary>
    /// Needs a logged-in, initialized session and a master server connection that has its user id;
    /// otherwise it returns without writing.
    /// </summary>
    public void UpdateUserConnectionInfo()
    {
        if (!LoggedIn || !_initialized || _userInfo == null)
        {
            return;
        }
        if (!ClientMasterInteractor.Instance.IsConnected)
        {
            return;
        }
        if (!ClientMasterInteractor.Instance.MasterUserIDInitialized)
        {
            return;
        }

        bool isError = false;
        string attributeKey = "PresenceInfo";
        // Last login and master user id joined by '|'; a user id of 42 gives "<last_login>|42",
        // which GetUserMstID later splits.
        string attributeValue = $"{_userInfo.last_login}|{ClientMasterInteractor.Instance.MstUserID}";

        // Adds the attribute on first use and changes it afterwards; the push runs only when the
        // local edit reported Ok.
        if (MonoSingleton<UserAttributes>.Instance.GetAttribute(attributeKey, out UserAttributes.AttributesError getAttributeErrorType) == null)
        {
            MonoSingleton<UserAttributes>.Instance.AddNewAttribute(attributeKey, attributeValue, out UserAttributes.AttributesError addNewAttributeErrorType, true);

            if (addNewAttributeErrorType != UserAttributes.AttributesError.Ok)
            {
                isError = true;
                Logger.LogError($"{_logStart} Error occured during AddNewAttribute process! ErrorType: {addNewAttributeErrorType}");
            }
        }
        else
        {
            MonoSingleton<UserAttributes>.Instance.ChangeValue(attributeKey, attributeValue, out UserAttributes.AttributesError setValueErrorType);

            if (setValueErrorType != UserAttributes.AttributesError.Ok)
            {
                isError = true;
                Logger.LogError($"{_logStart} Error occured during ChangeValue process! ErrorType: {setValueErrorType}");
            }
        }

        if (!isError)
        {
            // repeatOnError allows one extra push attempt after a failure.
            PushChanges(repeatOnError: true);
        }
    }

    /// <summary>
    /// Reads another user's PresenceInfo custom attribute and passes its raw value to onSuccess;
    /// only the first returned item is used, and an empty result is only logged.
    /// </summary>
    public void GetUserPresenceInfo(string userId, Action<string> onSuccess)
    {
        List<string> attributesToRequest = new List<string>()
        {
            "PresenceInfo"
        };

        XsollaUserAccount.GetUserAttributesClient(UserAttributeType.CUSTOM, attributesToRequest, userId,
        attributes =>
        {
            if (attributes.items.Count > 0)
            {
                onSuccess?.Invoke(attributes.items[0].value);
            }
            else
            {
                Logger.LogError($"{_logStart} Couldn't find attribute with key MstUserID!", this);
            }
        },
        error =>
        {
            // Errors go to TokenAutoRefresher.Check, whose retry callback repeats this request
            // with the same arguments.
            TokenAutoRefresher.Check(error,
            onError =>
            {
                Logger.LogError($"{_logStart} [{nameof(GetUserPresenceInfo)}] {onError}", this);
            },
            () =>
            {
                GetUserPresenceInfo(userId, onSuccess);
            });
        });
    }

    public void GetUserMstID(string userId, Action<int> onSuccess)
    {
        GetUserPresenceInfo(userId, presenceInfo =>
        {
            // Takes the second '|'-separated field, so "<last_login>|42" yields 42; int.Parse
            // throws if that field is not a number.
            int result = int.Parse(presenceInfo.Split('|')[1]);
            onSuccess?.Invoke(result);
        });
    }

    public static void PushChanges(Action onSuccess = null, Action onError = null, bool repeatOnError = false)
    {
        // Does nothing until the singleton exists and has finished TryInitialize.
        if (!ExistsAndInitialized)
        {
            return;
        }

        MonoSingleton<UserAttributes>.Instance.PushChanges(
        () =>
        {
            Logger.Log($"{_logStart} PushChanges process is successfully completed!");
            onSuccess?.Invoke();
        },
        null,
        error =>
        {
            if (error.ErrorType == ErrorType.InvalidToken || error.ErrorType == ErrorType.UnknownError)
            {
                // After a successful token refresh the push is retried once, with repeatOnError
                // back at false.
                Instance.RefreshToken(() =>
                {
                    PushChanges(onSuccess, onError);
                },
                refreshError =>
                {
                    // RefreshToken calls this after two failed refreshes but before logging out,
                    // so with repeatOnError the push is attempted one more time.
                    if (repeatOnError)
                    {
                        PushChanges(onSuccess, onError, false);
                        return;
                    }
                    onError?.Invoke();
                });
                return;
            }

            Logger.Log($"{_logStart} Error occured during {nameof(PushChanges)} process! {error}");

            // Other errors get at most one extra attempt before onError.
            if (repeatOnError)
            {
                PushChanges(onSuccess, onError, false);
                return;
            }
            onError?.Invoke();
        });
    }
}
