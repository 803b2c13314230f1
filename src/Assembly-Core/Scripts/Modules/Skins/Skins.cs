/*
 * Persistent singleton that tracks the picked skin for each item category and mirrors that choice
 * into user attributes keyed by the bare category name. Awake fills every category with its
 * default skin. LoadPickedSkins then overrides those entries with values fetched from the
 * attributes. SavePickedSkin updates the local entry, writes the attribute when the user is logged
 * in, pushes the change and raises the change events. PushChanges sends the attribute changes. On
 * failure it hands the error to TokenAutoRefresher.Check, whose second callback reruns the push
 * with the same success action.
 */
using System.Collections.Generic;
using UnityEngine;
using Xsolla.Demo;
using Xsolla.UserAccount;

public class Skins : MonoBehaviour
{
    [SerializeField] private AllSkins _allSkins;
    [SerializeField] private GameEvent _pickedSkinChanged;

    public event UnityEngine.Events.UnityAction<SkinItem> PickedSkinChanged;
    public static Skins Instance { get; private set; }
    public AllSkins AllSkins => _allSkins;

    private const string _logStart = "[Skins]";
    /// <summary>
    /// Holds one picked skin per category. It starts with the defaults and is overridden by
    /// LoadPickedSkins and SavePickedSkin.
    /// </summary>
    private readonly Dictionary<ItemCategory, SkinItem> _playerSkins = new();


    private void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
            DontDestroyOnLoad(gameObject);
        }
        else if (Instance != this)
        {
            // A duplicate returns before loading anything. The kept instance, including one whose
            // Awake runs when Instance already equals it, falls through and loads the defaults.
            Destroy(gameObject);
            return;
        }

        LoadDefaultSkins();
    }

    public void ResetState()
    {
        // Clearing first means a category with no default skin has no entry afterwards, so
        // TryGetPickedSkin returns false for it.
        _playerSkins.Clear();
        LoadDefaultSkins();
    }

    public void LoadDefaultSkins()
    {
        // Unlike the preset loops, this loop covers every category, including PaintballShell.
        foreach (ItemCategory category in System.Enum.GetValues(typeof(ItemCategory)))
        {
            var found = false;
            if (_allSkins.TryGetDefaultSkin(category, out var skin))
            {
                _playerSkins[category] = skin;
                found = true;
            }

            if (!found)
            {
                Logger.LogError($"{_logStart} Couldn't load default skin for {category} Category!", this);
            }
            else
            {
                Logger.Log($"{_logStart} Loaded {_playerSkins[category].AssetID} as picked skin from prefs!");
            }
        }
    }

    public void LoadPickedSkins()
    {
        Logger.Log($"{_logStart} Trying to load picked skins!");

        if (!Auth.Instance.LoggedIn)
        {
            Logger.LogError($"{_logStart} User is not logged in; Can't Load Picked Skins!", this);
            return;
        }

        MonoSingleton<UserAttributes>.Instance.GetCustomAttributes(delegate (List<UserAttribute> attributes)
        {
            // Login is checked again because the response can arrive after a logout.
            if (!Auth.Instance.LoggedIn) return;
            DebugAttributes(attributes);

            foreach (ItemCategory category in System.Enum.GetValues(typeof(ItemCategory)))
            {
                // Keys here are bare category names, separate from the Preset<n>_ keys. A missing
                // attribute or an unknown AssetID leaves the current entry unchanged.
                var skinAttr = MonoSingleton<UserAttributes>.Instance.GetAttribute(category.ToString(), out var error);

                if (skinAttr != null && _allSkins.TryGetSkinByID(skinAttr.value, out var skin))
                {
                    _playerSkins[category] = skin;
                    Logger.Log($"{_logStart} Picked skin for {category} is {skin.AssetID}!");
                }
            }
        }, delegate (Xsolla.Core.Error error)
        {
            Logger.LogError($"{_logStart} Can't Load Picked Skins. Error: {error}", this);
        });
    }

    private void DebugAttributes(List<UserAttribute> attributes)
    {
        Logger.Log($"{_logStart} Loaded user attributes:");
        for (int i = 0; i < attributes.Count; i++)
        {
            Logger.Log($"{_logStart} {attributes[i].key}:{attributes[i].value}; Permission: {attributes[i].permission}");
        }
    }

    public bool TryGetPickedSkin(ItemCategory category, out SkinItem skin)
    {
        skin = null;
        if (_playerSkins.ContainsKey(category))
        {
            skin = _playerSkins[category];
            return true;
        }

        return false;
    }

    public void ResetPickedSkin(ItemCategory category)
    {
        if (_allSkins.TryGetDefaultSkin(category, out var skin))
        {
            // Going through SavePickedSkin means the reset is also stored remotely and raises the
            // change events.
            SavePickedSkin(skin, true);
        }
    }

    public void SavePickedSkin(SkinItem skin, bool raiseChangedEvent)
    {
        // The local choice is updated before any remote step, so it holds even when logged out or
        // when an attribute write fails.
        _playerSkins[skin.Category] = skin;

        var errorOccured = false;
        if (Auth.Instance.LoggedIn)
        {
            var skinAttr = MonoSingleton<UserAttributes>.Instance.GetAttribute(skin.Category.ToString(), out var error);
            if (skinAttr == null)
            {
                MonoSingleton<UserAttributes>.Instance.AddNewAttribute(skin.Category.ToString(), skin.AssetID, out var addError, false);
                if (addError != UserAttributes.AttributesError.NoError)
                {
                    errorOccured = true;
                    Logger.LogError($"{_logStart} Error occured during AddNewAttribute process! ErrorType: {addError}");
                }
            }
            else
            {
                // When the stored value already matches, nothing is written, but errorOccured
                // stays false, so PushChanges is still called.
                if (skinAttr.value != skin.AssetID)
                {
                    MonoSingleton<UserAttributes>.Instance.ChangeValue(skin.Category.ToString(), skin.AssetID, out var changeValueError);
                    if (changeValueError != UserAttributes.AttributesError.NoError)
                    {
                        errorOccured = true;
                        Logger.LogError($"{_logStart} Error occured during ChangeValue process! ErrorType: {changeValueError}");
                    }
                }
            }

            if (!errorOccured)
            {
                PushChanges();
            }
        }

        // The events fire regardless of login state or attribute errors.
        if (raiseChangedEvent)
        {
            PickedSkinChanged?.Invoke(skin);
            _pickedSkinChanged.Raise(true);
        }
    }

    public void PushChanges(System.Action onSuccess = null)
    {
        // When logged out, the method returns early and onSuccess is never invoked.
        if (!Auth.Instance.LoggedIn) return;

        MonoSingleton<UserAttributes>.Instance.PushChanges(
        delegate
        {
            Logger.Log($"{_logStart} PushChanges process is successfully completed!");
            onSuccess?.Invoke();
        }, null, delegate (Xsolla.Core.Error error)
        {
            var errmsg = $"{_logStart} Error occured during PushChanges process! Error: {error}";
            // The first callback logs the failure. The second reruns PushChanges and keeps the
            // same onSuccess, so a caller such as PresetStand still gets its reload.
            Xsolla.Core.TokenAutoRefresher.Check(error, delegate (Xsolla.Core.Error onError)
            {
                Logger.LogError(errmsg);
            }, delegate
            {
                PushChanges(onSuccess);
            });
        });
    }
}
