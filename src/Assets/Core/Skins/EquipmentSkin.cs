using System.Threading.Tasks;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// Swaps the equipment visuals to match the picked skin. Online, the owner publishes the skin's
/// AssetID through NetworkSkin and the other clients apply it. Offline, it can replace the whole
/// prefab when the new skin uses a different source model.
/// </summary>
public class EquipmentSkin : NetworkBehaviour, ISkinnable
{
    [SerializeField] private ItemCategory _category;
    [SerializeField] private MonoBehaviour _skinTarget;
    [SerializeField] private IVisualsUpdatable _target;
    [SerializeField] private SkinItem _startSkin;
    [SerializeField] private SkinItem _testSkin;

    public SkinItem StartSkin => _startSkin;

    private const string _logStart = "[EquipmentSkin]";

    public ItemCategory Category => _category;

    public SkinItem CurrentSkin => _curSkin;

    /// <summary>
    /// Only the owner writes this and every client reads it. It holds a SkinItem.AssetID, so IDs
    /// must fit in a FixedString32Bytes.
    /// </summary>
    public NetworkVariable<FixedString32Bytes> NetworkSkin =
        new NetworkVariable<FixedString32Bytes>(
        readPerm: NetworkVariableReadPermission.Everyone,
        writePerm: NetworkVariableWritePermission.Owner);

    private SkinItem _curSkin;

    private string LogPlayer => $"{_logStart} [Player {OwnerClientId}]";

    public bool PresetSkin => _presetSkin;

    private bool _presetSkin;
    private PresetStand _stand;

    /// <summary>
    /// Runs in the editor. It keeps _skinTarget only if it implements IVisualsUpdatable and clears
    /// it otherwise, so _target always matches _skinTarget.
    /// </summary>
    private void OnValidate()
    {
        if (_skinTarget != null)
        {
            if (_skinTarget is IVisualsUpdatable resetVisualInfoTarget)
            {
                _target = resetVisualInfoTarget;
            }
            else
            {
                _skinTarget = null;

                Logger.LogError($"{_logStart} _skinTarget must derive from {nameof(IVisualsUpdatable)}!");
            }
        }
    }

    private void Awake()
    {
        _curSkin = _startSkin;

        // Source model is null when spawned, we need to wait until updated visual info; So this is done in the Start() whenever possible;
        // Source model is not null if this skin was spawned by SpawnSkinInstancesInScene(); So target are set on Awake() whenever possible;
        _target = _skinTarget as IVisualsUpdatable;
    }

    public void Init(bool presetSkin, PresetStand stand)
    {
        _presetSkin = presetSkin;

        _stand = stand;

        if (_stand != null)
        {
            _stand.Register(this);
        }
    }

    private void Start()
    {
        // Online, OnNetworkSpawn drives spawning instead, so Start does nothing there.
        if (!Utils.IsOffline)
            return;

        // This should only run for non-network spawned skinnable prefabs like platform stand rifle/pistol;
        // So, only during pre-game/lobby environment; Network spawned equipements are handled by OnNetworkSpawn();
        if (!_presetSkin)
        {
            // Only unpreset offline instances follow picker changes. The unsubscribe in OnDestroy
            // has no effect when this never subscribed.
            Skins.Instance.PickedSkinChanged += OnPickedSkinChanged;

            OnSpawn();
        }
    }

    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();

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

        if (_target != null)
        {
            // Releases whatever visuals are current, whether they are the start visuals or a
            // loaded skin.
            AssetLoader.Unload(_target.Visuals);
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

        // If network is online and not prefab; Check if we picked a skin before; If so check if it updates shared variable;
        // Otherwise we must be in other player and we only check for shared variable and try apply it;
        // If network is offline, it is prefab with skinnable equipment like platform stand one;
        if (IsOwner || Utils.IsOffline)
        {
            if (Skins.Instance.TryGetPickedSkin(_category, out skinToApply))
            {
                // Apply NetworkSkin only if Network is working
                if (Utils.IsOnline)
                {
                    // Load skin to other players in realtime
                    NetworkSkin.Value = skinToApply.AssetID;

                    Logger.Log($"{LogPlayer} NetworkSkin is set to picked skin {NetworkSkin.Value}");
                }
            }
        }
        else
        {
            // Subscribe to network changes to apply correct synced skin
            NetworkSkin.OnValueChanged += OnNetworkSkinChanged;

            // An empty value means the owner has not published a skin yet. The handler then
            // applies it when it arrives.
            bool isEmptyOrNull = string.IsNullOrEmpty(NetworkSkin.Value.ToString());

            Logger.Log($"{LogPlayer} Subbed to NetworkSkin OnValueChanged");
            Logger.Log($"{LogPlayer} NetworkSkin IsNullOrEmpty: {isEmptyOrNull}");

            if (!isEmptyOrNull)
            {
                Logger.Log($"{LogPlayer} Trying to get skin named {NetworkSkin.Value}");

                Skins.Instance.AllSkins.TryGetSkinByID(NetworkSkin.Value.ToString(), out skinToApply);
            }
        }

        if (skinToApply!=null)
        {
            Apply(skinToApply);
        }            
    }    

    private void OnNetworkSkinChanged(FixedString32Bytes prevValue, FixedString32Bytes curValue)
    {
        Logger.Log($"{LogPlayer} OnNetworkSkinChanged, curValue: {curValue}");

        // One-shot: only the first change after spawn is applied and later owner updates are
        // ignored.
        NetworkSkin.OnValueChanged -= OnNetworkSkinChanged;

        if (Skins.Instance.AllSkins.TryGetSkinByID(curValue.ToString(), out SkinItem skin))
        {
            Apply(skin);
        }
    }

    /// <summary>
    /// async void, so callers never wait for the load and exceptions do not reach them. _curSkin
    /// changes only after a successful load.
    /// </summary>
    public async void Apply(SkinItem skin)
    {
        if (_curSkin == skin)
        {
            return;
        }

        Logger.Log($"{LogPlayer} Applying skin {skin.AssetID} to {gameObject.name}");

        // Captured before loading so the old visuals can be unloaded once the new ones are in
        // place.
        var oldVisuals = _target.Visuals;

        // If new skin have different source model; spawn new source model and destroy current
        if (_curSkin.SourceModel != skin.SourceModel)
        {
            // For now, it is only applied on pre-game lobby
            // (Since in pre-game lobby network is off we can easily get networkless instances)
            // So we need to spawn new EquipmentSkin model and destroy old one
            if (Utils.IsOffline)
            {
                Logger.Log($"{LogPlayer} {gameObject.name} Spawning new source model and destroying current one!");

                // The new instance starts from its own StartSkin and then applies the saved picked
                // skin. Both must share this source model, otherwise that apply would try another
                // swap.
                var tempSkin = skin.SourceModel.GetComponent<EquipmentSkin>();

                if (tempSkin.StartSkin == null ||
                    tempSkin.StartSkin.SourceModel == null)
                {
                    OnApplyError("New model start skin or source is null!");

                    return;
                }

                if (tempSkin.StartSkin.SourceModel != skin.SourceModel)
                {
                    OnApplyError("New model start skin source and applied skin source are different!");

                    return;
                }

                AssetLoader.Unload(oldVisuals);

                // Save AFTER comparing tempSkin with skin
                SaveAppliedSkin(skin);

                // Awake runs inside Instantiate, but Start runs later. Init therefore sets the
                // preset flag and stand before the new instance reads the picked skin saved just
                // above.
                Instantiate(skin.SourceModel, transform.position, transform.rotation, transform.parent).GetComponent<EquipmentSkin>().Init(_presetSkin, _stand);

                // we are not an instance provider
                Destroy(gameObject);
            }
            else
            {
                OnApplyError($"{gameObject.name} Tried to apply skin with different source model while being Online!");
            }

            return;
        }

        // Load in local case, since our source model = new visual model to show
        var loadInfo = await PrepareToApply(skin);

        // A null asset from the loader counts as failure, and the current visuals and _curSkin
        // stay unchanged.
        if (loadInfo == default)
        {
            OnApplyError($"Couldn't load {nameof(VisualsInfo)} from {skin.name} via Addressables!");

            return;
        }

        // ProcessApply reads _target.Visuals, so it must run before UpdateVisualsInfo replaces
        // them.
        ProcessApply(loadInfo);

        _target.UpdateVisualsInfo(loadInfo);

        OnApplySuccess(skin, oldVisuals);
    }

    protected virtual async Task<VisualsInfo> PrepareToApply(SkinItem skin)
    {
        // Load visual info asset
        var loadInfo = await AssetLoader.LoadWithType<VisualsInfo>(skin.AssetID);

        return loadInfo;
    }

    private void ProcessApply(VisualsInfo visualsInfo)
    {
        // Apply new visual info parent, local position, rotation and scale
        visualsInfo.transform.SetParent(_target.Visuals.transform.parent);
        visualsInfo.transform.localPosition = _target.Visuals.transform.localPosition;
        visualsInfo.transform.localRotation = _target.Visuals.transform.localRotation;
        visualsInfo.transform.localScale = _target.Visuals.transform.localScale;

        // Remove loaded TPVRoot and keep TPV rig within skin visual prefab
        // It removes extra camera and audio listener from paintball gun
        if (visualsInfo is SkinInfo skinInfo &&
            skinInfo.TPVRoot != null)
        {
            Destroy(skinInfo.TPVRoot.gameObject);
        }
    }

    private void OnApplyError(string msg) => Logger.LogError($"{LogPlayer} {msg}", this);

    private void OnApplySuccess(SkinItem skin, GameObject oldVisuals)
    {
        // Unloaded only after the replacement is installed, so the target never points to released
        // visuals.
        AssetLoader.Unload(oldVisuals);

        _curSkin = skin;

        SaveAppliedSkin(_curSkin);

        Logger.Log($"{LogPlayer} Skin {_curSkin.name} was successfully applied!", this);
    }

    #endregion

    #region Save

    private void SaveAppliedSkin(SkinItem skin)
    {
        // Save only while in pre-game lobby; While game network started, saving is nonsense
        // Also, when preset skin, we dont need to save it either
        if (Utils.IsOffline && !_presetSkin)
        {
            Skins.Instance.SavePickedSkin(skin, false);
        }
    }

    #endregion

    #region Events

    private void OnPickedSkinChanged(SkinItem skin)
    {
        if (skin.Category == _category)
        {
            Apply(skin);
        }
    }

    #endregion
}
