/*
 * Tracks the colour skin picked for one paintball category and raises CurSkinChanged whenever it
 * changes. In the offline lobby, Start subscribes to picked-skin changes and applies and saves the
 * picked skin. Online, OnNetworkSpawn runs on non-server instances: the owner writes its picked
 * skin's asset ID into NetworkSkin, while other clients read that ID, apply it if set, and listen
 * for its first change. No visuals are loaded here; the component only holds the chosen item.
 */
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;

public class PaintballSkin : NetworkBehaviour
{
    [SerializeField] private ItemCategory _category;
    [SerializeField] private ColorSkinItem _startSkin;
    [SerializeField] private ColorSkinItem _testSkin;

    private const string _logStart = "[PaintballSkin]";

    /// <summary>
    /// Raised only from the CurSkin setter when the value really changes, including the Awake
    /// assignment if a start skin is set and a listener already exists.
    /// </summary>
    public UnityAction CurSkinChanged;

    /// <summary>
    /// Carries the owner's skin asset ID to every client; only the owner may write it.
    /// </summary>
    public readonly NetworkVariable<FixedString32Bytes> NetworkSkin =
        new NetworkVariable<FixedString32Bytes>(
        readPerm: NetworkVariableReadPermission.Everyone,
        writePerm: NetworkVariableWritePermission.Owner);

    private ColorSkinItem _curSkin;

    private string LogPlayer => $"{_logStart} [Player {OwnerClientId}]";

    public ColorSkinItem CurSkin
    {
        get { return _curSkin; }
        private set
        {
            // Assigning the item already held returns early, so CurSkinChanged is not raised twice
            // for the same skin.
            if (_curSkin == value)
            {
                return;
            }

            _curSkin = value;

            CurSkinChanged?.Invoke();
        }
    }

    private void Awake()
    {
        CurSkin = _startSkin;
    }

    private void Start()
    {
        if (Utils.IsOffline)
        {
            // Subscribed only offline, but OnDestroy unsubscribes unconditionally, which does
            // nothing when the handler was never added.
            Skins.Instance.PickedSkinChanged += OnPickedSkinChanged;

            OnSpawn();
        }
    }

    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();

        // Only applicable in multiplayer
        // Exit if host
        if (Utils.IsServer) return;

        OnSpawn();
    }

    public override void OnDestroy()
    {
        if (Skins.Instance != null)
        {
            Skins.Instance.PickedSkinChanged -= OnPickedSkinChanged;
        }

        base.OnDestroy();
    }

    #region Apply

    private void OnSpawn()
    {
        if (Skins.Instance == null)
        {
            Logger.LogError($"{LogPlayer} Skins.Instance is null!", this);

            return;
        }

        Logger.Log($"{LogPlayer} OnSpawn; IsOwner: {IsOwner}");

        SkinItem skinToApply = null;

        // If network is online; Check if we picked a skin before; If so check if it updates shared variable;
        // Otherwise we must be in other player and we only check for shared variable and try apply it;
        if (IsOwner || Utils.IsOffline)
        {
            // When nothing was picked for this category, skinToApply stays null and the start skin
            // from Awake remains.
            if (Skins.Instance.TryGetPickedSkin(_category, out skinToApply))
            {
                // Load skin to other players in realtime
                if (Utils.IsOnline)
                {
                    // Set network skin
                    NetworkSkin.Value = skinToApply.AssetID;

                    Logger.Log($"{LogPlayer} NetworkSkin is set to picked skin {NetworkSkin.Value}");
                }       
            }
        }
        else
        {
            // Subscribe to network chages to apply correct synced skin
            NetworkSkin.OnValueChanged += OnNetworkSkinChanged;

            // A default fixed string holds no characters, so only an ID the owner has already
            // written is looked up now; later writes arrive through OnNetworkSkinChanged.
            bool isEmptyOrNull = string.IsNullOrEmpty(NetworkSkin.Value.ToString());

            Logger.Log($"{LogPlayer} Subbed to NetworkSkin OnValueChanged");
            Logger.Log($"{LogPlayer} NetworkSkin IsNullOrEmpty: {isEmptyOrNull}");

            if (!isEmptyOrNull)
            {
                Logger.Log($"{LogPlayer} Trying to get skin named {NetworkSkin.Value}");

                // The return value is ignored; whether anything is applied depends only on
                // skinToApply being non-null afterwards.
                Skins.Instance.AllSkins.TryGetSkinByID(NetworkSkin.Value.ToString(), out skinToApply);
            }
        }

        if (skinToApply != null)
        {
            Apply(skinToApply);
        }
    }

    private void OnNetworkSkinChanged(FixedString32Bytes prevValue, FixedString32Bytes curValue)
    {
        Logger.Log($"{LogPlayer} OnNetworkSkinChanged, curValue: {curValue}");

        // The handler removes itself before applying, so only the first change after spawn is
        // applied and later owner writes are not followed.
        NetworkSkin.OnValueChanged -= OnNetworkSkinChanged;

        if (Skins.Instance.AllSkins.TryGetSkinByID(curValue.ToString(), out SkinItem skin))
        {
            Apply(skin);
        }
    }

    /// <summary>
    /// Sets CurSkin, which raises CurSkinChanged, then saves offline; the cast means a skin that is
    /// not a ColorSkinItem throws InvalidCastException here.
    /// </summary>
    private void Apply(SkinItem skin)
    {
        if (CurSkin == skin)
        {
            return;
        }

        CurSkin = (ColorSkinItem)skin;

        SaveAppliedSkin(CurSkin);

        Logger.Log($"{LogPlayer} Skin {CurSkin.name} was successfully applied!", this);
    }

    #endregion

    #region Save

    private void SaveAppliedSkin(SkinItem skin)
    {
        // Save only while in pre-game lobby; While game network started, saving is nonsense
        if (Utils.IsOffline)
        {
            // Reached only offline, so neither the owner's online write nor a synced change from
            // another player is ever saved.
            Skins.Instance.SavePickedSkin(skin, true);
        }
    }

    #endregion

    #region Events

    /// <summary>
    /// Filters the shared picked-skin event by category, so each instance reacts only to skins of
    /// its own category.
    /// </summary>
    private void OnPickedSkinChanged(SkinItem skin)
    {
        if (skin.Category == _category)
        {
            Apply(skin);
        }
    }

    #endregion
}
