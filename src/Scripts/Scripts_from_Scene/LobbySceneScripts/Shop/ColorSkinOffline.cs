/*
 * Keeps the current color skin of one category while offline. It starts from a serialized default
 * and applies the skin picked in Skins at Start. After that it follows PickedSkinChanged events
 * for its own category and saves each applied skin back. Listeners get CurSkinChanged only when
 * the value really changes. When online, the component removes itself in Start.
 */
using UnityEngine;
using UnityEngine.Events;

public class ColorSkinOffline : MonoBehaviour
{
    [SerializeField] private ItemCategory _category;
    [SerializeField] private ColorSkinItem _startSkin;
    [SerializeField] private ColorSkinItem _testSkin;

    private const string _logStart = "[ColorSkinOffline]";

    public ItemCategory Category => _category;
    public ColorSkinItem CurSkin
    {
        get => _curSkin;
        private set
        {
            // Assigning the same skin fires no event.
            if (_curSkin == value)
            {
                return;
            }

            _curSkin = value;
            CurSkinChanged?.Invoke(_curSkin);
        }
    }
    public UnityAction<ColorSkinItem> CurSkinChanged;

    private ColorSkinItem _curSkin;

    #region MonoBehaviour

    private void Awake()
    {
        CurSkin = _startSkin;
    }

    private void Start()
    {
        if (Utils.IsOffline)
        {
            Skins.Instance.PickedSkinChanged += OnPickedSkinChanged;
            OnSpawn();
            return;
        }

        // When online the component is removed, and OnDestroy's unsubscribe does nothing because
        // nothing was added.
        Destroy(this);
    }

    private void OnDestroy()
    {
        if (Skins.Instance != null)
        {
            Skins.Instance.PickedSkinChanged -= OnPickedSkinChanged;
        }
    }

    #endregion

    private void OnSpawn()
    {
        if (Skins.Instance == null)
        {
            Logger.LogError($"{_logStart} Skins.Instance is null!", this);
            return;
        }

        if (Skins.Instance.TryGetPickedSkin(_category, out var skin))
        {
            Apply(skin);
        }
    }

    private void Apply(SkinItem skin)
    {
        // Equal skins return early, so reapplying the current one neither saves nor logs.
        if (CurSkin == skin)
        {
            return;
        }

        // The picked skin for this category must be a ColorSkinItem, or this cast throws.
        CurSkin = (ColorSkinItem)skin;
        SaveAppliedSkin(CurSkin);

        Logger.Log($"{_logStart} Skin {CurSkin.name} was successfully applied!", this);
    }

    private void SaveAppliedSkin(SkinItem skin)
    {
        if (Utils.IsOffline)
        {
            Skins.Instance.SavePickedSkin(skin, false);
        }
    }

    private void OnPickedSkinChanged(SkinItem skin)
    {
        if (skin.Category == _category)
        {
            Apply(skin);
        }
    }
}
