/*
 * Keeps the logged-in user's voice-ban state in a user attribute stored under the VoiceBan key.
 * After login, Init takes all dates from the UTC last-login time and rebuilds any stored ban from
 * the attribute. ViolationsInfo clears that ban if it has expired, and the result is written back
 * locally without pushing. ApplyBan later swaps in a fresh ban, saves and pushes it, and raises
 * events. ResetState clears the state, so Init must run again.
 */
using System;
using System.Globalization;
using UnityEngine;
using UnityEngine.Events;
using Xsolla.Demo;

public class Violations : MonoBehaviour
{
    public static Violations Instance { get; private set; }

    /// <summary>
    /// False before Init and after ResetState, because _info is null then.
    /// </summary>
    public bool HasVoiceBan => _info != null && _info.IsBanActive;

    [SerializeField] private int _voiceBanDurationDays;

    public event UnityAction VoiceBanApplied;
    public event UnityAction ViolationsChanged;

    private const string _logStart = "[Violations]";

    private const string _keyVoiceBan = "VoiceBan";

    private ViolationsInfo _info;

    private DateTime _curDate;

    private string _banExpirationDate;

    /// <summary>
    /// The first instance to wake becomes Instance and survives scene loads; any later copy
    /// destroys its own GameObject.
    /// </summary>
    private void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
            DontDestroyOnLoad(gameObject);
        }
        else if (Instance != this)
        {
            Destroy(gameObject);
        }
    }

    public void ResetState()
    {
        _curDate = default;
        _banExpirationDate = string.Empty;
        _info = null;
    }

    public void Init()
    {
        if (!Auth.Instance.LoggedIn)
        {
            Logger.LogError("[Violations] Init was called but LoggedIn == false!", this);
            return;
        }

        // Parsed with the current culture and then converted to UTC. Every later date comes from
        // this login time, not from the clock.
        _curDate = DateTime.Parse(Auth.Instance.UserInfo.last_login).ToUniversalTime();
        // Only the date part is kept. With 7 days, a login at any hour gives midnight seven days
        // later, in invariant-culture text. Every ban applied this session shares this value.
        _banExpirationDate = _curDate.AddDays(_voiceBanDurationDays).Date.ToString(CultureInfo.InvariantCulture);
        var curDateUTCString = _curDate.ToString(CultureInfo.InvariantCulture);

        Logger.Log($"[Violations] Last login date: {Auth.Instance.UserInfo.last_login}");
        Logger.Log($"[Violations] UTC Last login date: {curDateUTCString}");

        var voiceBanAttribute = UserAttributes.Instance.GetAttribute(_keyVoiceBan, out var getAttributeError);

        UserBan ban = null;
        if (voiceBanAttribute != null)
        {
            Logger.Log($"[Violations] Loaded voice ban attribute! Value: {voiceBanAttribute.value}");
            // The ban already carries this session's expiration and duration when
            // InitFromAttribute reads the stored value.
            ban = new UserBan(_banExpirationDate, _voiceBanDurationDays);
            ban.InitFromAttribute(voiceBanAttribute.value);
        }

        // For a null ban, ViolationsInfo creates an empty one. An expired ban is cleared inside
        // its constructor.
        _info = new ViolationsInfo(curDateUTCString, ban);
        // Saves locally only. Because removeIfEmpty is true, an empty value deletes the existing
        // attribute.
        Save(_keyVoiceBan, _info.ActiveBan.ToAttribute(), true, false);
    }

    /// <summary>
    /// Adds the attribute when it is missing, removes it when the value is empty and removeIfEmpty
    /// is set, and changes it otherwise. An empty value with no existing attribute returns at once.
    /// An empty value with removeIfEmpty false is written as an empty change. Changes are pushed
    /// only when asked and when the step had no error.
    /// </summary>
    private void Save(string key, string value, bool removeIfEmpty = true, bool pushChanges = true)
    {
        var isEmpty = string.IsNullOrEmpty(value);
        var errorOccurred = false;

        if (UserAttributes.Instance.GetAttribute(key, out var attributesError) == null)
        {
            if (isEmpty) return;

            UserAttributes.Instance.AddNewAttribute(key, value, out attributesError, false);
            if (attributesError != UserAttributes.AttributesError.NoErrors)
            {
                errorOccurred = true;
                Logger.LogError($"{_logStart} Error occured during AddNewAttribute process! ErrorType: {attributesError}");
            }
        }
        else if (isEmpty && removeIfEmpty)
        {
            UserAttributes.Instance.RemoveAttribute(key, out attributesError);
            if (attributesError != UserAttributes.AttributesError.NoErrors)
            {
                errorOccurred = true;
                Logger.LogError($"{_logStart} Error occured during RemoveAttribute process! ErrorType: {attributesError}");
            }
        }
        else
        {
            UserAttributes.Instance.ChangeValue(key, value, out attributesError);
            if (attributesError != UserAttributes.AttributesError.NoErrors)
            {
                errorOccurred = true;
                Logger.LogError($"{_logStart} Error occured during ChangeValue process! ErrorType: {attributesError}");
            }
        }

        if (!errorOccurred & pushChanges)
        {
            PushChanges();
        }
    }

    private void PushChanges()
    {
        // Nothing is sent when logged out. The three callbacks only log success, cancellation or
        // error.
        if (!Auth.Instance.LoggedIn) return;

        UserAttributes.Instance.PushChanges(() =>
        {
            Logger.Log($"[Violations] PushChanges process is successfully completed!");
        }, () =>
        {
            Logger.LogError($"[Violations] PushChanges process was cancelled!");
        }, (error) =>
        {
            Logger.LogError($"{_logStart} Error occured during PushChanges process! {error}");
        });
    }

    /// <summary>
    /// Can also be run from the component's Inspector context menu.
    /// </summary>
    [ContextMenu("ApplyBan")]
    public void ApplyBan()
    {
        if (_info != null)
        {
            var ban = new UserBan(_banExpirationDate, _voiceBanDurationDays);
            _info.AddBan(ban);

            Save(_keyVoiceBan, _info.ActiveBan.ToAttribute());
            ViolationsChanged?.Invoke();
            Logger.Log($"[Violations] Ban applied. Expiration date: {_banExpirationDate}");
        }

        // Raised even when _info is null and no ban was recorded.
        VoiceBanApplied?.Invoke();
    }
}
