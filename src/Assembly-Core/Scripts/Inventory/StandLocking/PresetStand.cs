/*
 * Shows one numbered skin preset at a time and lets the player load, save, equip or cycle presets.
 * Each preset is stored as user attributes, one per category, and each value is a skin AssetID.
 * Awake indexes the child ISkinnable components by category and then calls Load, which fetches the
 * attributes and applies each category's saved skin, or the default skin if none is saved. Save
 * copies the skins currently picked in Skins into this preset's attributes and, after a successful
 * push, reloads the preset. Equip goes the other way: it makes each skinnable's current skin the
 * globally picked skin. Load, Save and Equip set Interactable to false, and Update turns it back
 * on one second later, once a load has succeeded.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using Xsolla.Demo;
using Xsolla.UserAccount;

public class PresetStand : MonoBehaviour
{
    [SerializeField] private TMP_Text _presetIdView;
    /// <summary>
    /// Highest preset number. Next and Previous wrap within the range 1 to this value.
    /// </summary>
    [SerializeField] private int _presetsLimit;

    private const string _logStart = "[PresetStand]";
    private const float _interactionDelay = 1;

    private bool _interactable;
    private float _passedTime;
    private bool _loaded;

    private readonly Dictionary<ItemCategory, ISkinnable> _skinnables = new();
    private int _curPresetId = 1;

    /// <summary>
    /// Setting either value zeroes _passedTime, which restarts the one-second countdown in Update.
    /// </summary>
    private bool Interactable
    {
        get => _interactable;
        set
        {
            _interactable = value;
            _passedTime = 0;
        }
    }
    /// <summary>
    /// Prefix of every attribute key for the current preset. For example, preset 2 produces keys of
    /// the form Preset2_&lt;category&gt;.
    /// </summary>
    private string Name => $"Preset{_curPresetId}";


    private void Awake()
    {
        _presetIdView.text = $"Preset {_curPresetId}";

        var skinnables = GetComponentsInChildren<ISkinnable>();
        foreach (var skinnable in skinnables)
        {
            // Add throws if two children report the same category. Register instead overwrites, so
            // a later registration replaces an earlier one.
            _skinnables.Add(skinnable.Category, skinnable);
            skinnable.Init(true, this);
        }

        Load();
    }
    
    public void Register(ISkinnable skinnable)
    {
        _skinnables[skinnable.Category] = skinnable;
    }

    
    private void Update()
    {
        if (!_loaded) return;
        // After Interactable turns true, Update does nothing until Load, Save or Equip sets it
        // false again.
        if (Interactable) return;

        // Time accumulates only while not interactable. At 0.02 s per frame, about 50 frames pass
        // before Interactable becomes true.
        if (_passedTime >= _interactionDelay)
        {
            Interactable = true;
        }
        else
        {
            _passedTime += Time.deltaTime;
        }
    }

    
    private void Load()
    {
        Logger.Log($"{_logStart} [Load] preset {Name}");

        if (!Auth.ExistsAndLoggedIn)
        {
            Logger.LogError($"{_logStart} Auth.ExistsAndLoggedIn == false");
            return;
        }

        Interactable = false;
        MonoSingleton<UserAttributes>.Instance.GetCustomAttributes(delegate (List<UserAttribute> attributes)
        {
            // The response can arrive after the user has logged out, so login is checked again
            // before any skins are applied.
            if (!Auth.ExistsAndLoggedIn) return;

            foreach (ItemCategory category in System.Enum.GetValues(typeof(ItemCategory)))
            {
                // Categories are visited in ascending enum value order, and the loop stops at
                // PaintballShell. Only the categories before it belong to a preset.
                if (category == ItemCategory.PaintballShell) break;
                LoadSkinForCategory(category);
            }

            // _loaded is set only on success and is never cleared. After the first successful
            // fetch, Update restores interactability even if a later Load fails.
            _loaded = true;
        }, delegate (Xsolla.Core.Error error)
        {
            Logger.LogError($"{_logStart} Can't load preset {Name}. Error: {error}", this);
        });
    }

    private void LoadSkinForCategory(ItemCategory category)
    {
        // The saved value is a skin AssetID. The _skinnables indexer requires a skinnable
        // registered for every category the loop reaches.
        var attrKey = $"{Name}_{category}";
        var skinAttr = MonoSingleton<UserAttributes>.Instance.GetAttribute(attrKey, out var error);
        if (skinAttr != null)
        {
            Logger.Log($"{_logStart} {attrKey} found saved skin. Loading!");

            if (Skins.Instance.AllSkins.TryGetSkinByID(skinAttr.value, out var skin))
            {
                _skinnables[category].Apply(skin);
            }
        }
        else
        {
            Logger.Log($"{_logStart} {attrKey} couldn't find saved skin. Loading the default one!");

            // If the category has no default skin either, its skinnable keeps whatever it
            // currently shows.
            if (Skins.Instance.AllSkins.TryGetDefaultSkin(category, out var skin))
            {
                _skinnables[category].Apply(skin);
            }
        }
    }

    public void Save()
    {
        Logger.Log($"{_logStart} [Save] preset {Name}");

        if (!Auth.ExistsAndLoggedIn)
        {
            Logger.LogError($"{_logStart} Auth.ExistsAndLoggedIn == false");
            return;
        }

        Interactable = false;

        bool errorOccured = false;
        foreach (ItemCategory category in System.Enum.GetValues(typeof(ItemCategory)))
        {
            if (category == ItemCategory.PaintballShell) break;

            // Categories with no picked skin are skipped, and their stored attribute is left as it
            // is.
            if (!Skins.Instance.TryGetPickedSkin(category, out var skin)) continue;

            var attrKey = $"{Name}_{category}";
            var skinAttr = MonoSingleton<UserAttributes>.Instance.GetAttribute(attrKey, out var error);
            if (skinAttr == null)
            {
                MonoSingleton<UserAttributes>.Instance.AddNewAttribute(attrKey, skin.AssetID, out var addError, false);
                if (addError != UserAttributes.AttributesError.NoError)
                {
                    errorOccured = true;
                    Logger.LogError($"{_logStart} Error occured during AddNewAttribute process! ErrorType: {addError}");
                }
            }
            else
            {
                // The attribute is written only when the stored AssetID differs, so unchanged
                // categories cause no write.
                if (skinAttr.value != skin.AssetID)
                {
                    MonoSingleton<UserAttributes>.Instance.ChangeValue(attrKey, skin.AssetID, out var changeValueError);
                    if (changeValueError != UserAttributes.AttributesError.NoError)
                    {
                        errorOccured = true;
                        Logger.LogError($"{_logStart} Error occured during ChangeValue process! ErrorType: {changeValueError}");
                    }
                }
            }
        }

        // A single failed add or change skips the push entirely. A successful push calls Load,
        // which reapplies the preset from the attributes.
        if (!errorOccured)
        {
            Skins.Instance.PushChanges(Load);
        }
    }

    public void Next()
    {
        _curPresetId++;
        // Example with a limit of 3: preset 3 moves to 4, which exceeds the limit, so it wraps to
        // 1.
        if (_curPresetId > _presetsLimit)
        {
            _curPresetId = 1;
        }

        _presetIdView.text = $"Preset {_curPresetId}";
        Load();
    }

    public void Previous()
    {
        _curPresetId--;
        // Example with a limit of 3: preset 1 moves to 0, which is below 1, so it wraps to 3.
        if (_curPresetId < 1)
        {
            _curPresetId = _presetsLimit;
        }

        _presetIdView.text = $"Preset {_curPresetId}";
        Load();
    }

    public void Equip()
    {
        Logger.Log($"{_logStart} [Equip] preset {Name}");

        Interactable = false;

        foreach (ItemCategory category in System.Enum.GetValues(typeof(ItemCategory)))
        {
            // Returning here ends the loop at PaintballShell, just as break does in the other
            // loops. Each category's SavePickedSkin call stores the attribute and raises the
            // change events.
            if (category == ItemCategory.PaintballShell) return;

            var currentSkin = _skinnables[category].CurrentSkin;
            Skins.Instance.SavePickedSkin(currentSkin, true);
        }
    }
}
