using System.Threading.Tasks;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// Network-free variant. Online, only the local player's copy applies its picked skin, and other
/// players' copies keep StartSkin.
/// </summary>
public class EquipmentSkinOffline : MonoBehaviour, ISkinnable
{
    [SerializeField] private PlayerData _data;

    [SerializeField] private ItemCategory _category;
    [SerializeField] private MonoBehaviour _skinTarget;
    [SerializeField] private IVisualsUpdatable _target;
    [SerializeField] private SkinItem _startSkin;
    [SerializeField] private SkinItem _testSkin;

    public SkinItem StartSkin => _startSkin;

    private const string _logStart = "[EquipmentSkinOffline]";

    public ItemCategory Category => _category;

    public SkinItem CurrentSkin => _curSkin;

    private SkinItem _curSkin;

    private string LogPlayer => $"{_logStart} [Player {Utils.LocalClientId}]";

    private bool _presetSkin;
    private PresetStand _stand;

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
        if (Utils.IsServer)
        {
            // Only this component is removed, and OnDestroy still runs. That is why OnDestroy also
            // returns early on the server.
            Destroy(this);

            return;
        }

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
        // Preset skins keep StartSkin and never follow the picker.
        if (_presetSkin)
        {
            return;
        }

        if (Utils.IsOffline)
        {         
            Skins.Instance.PickedSkinChanged += OnPickedSkinChanged;

            OnSpawn();
        }
        else
        {
            // So, if we start as own player skin equips only
            if (_data.NetworkPlayer.IsLocalPlayer)
            {
                OnSpawn();
            }
        }
    }

    private void OnDestroy()
    {
        if (Utils.IsServer)
        {
            return;
        }

        if (Skins.Instance != null)
        {
            Skins.Instance.PickedSkinChanged -= OnPickedSkinChanged;
        }        

        if (_target != null)
        {
            AssetLoader.Unload(_target.Visuals);
        }
    }

    #region Apply

    private void OnSpawn()
    {
        if (Skins.Instance == null)
        {
            Logger.LogError($"{LogPlayer} Skins.Instance is null!", this);

            return;
        }

        Logger.Log($"{LogPlayer} OnSpawn");

        if (Skins.Instance.TryGetPickedSkin(_category, out SkinItem skin))
        {
            Apply(skin);            
        }
    }

    public async void Apply(SkinItem skin)
    {
        if (_curSkin == skin)
        {
            return;
        }

        Logger.Log($"{LogPlayer} Applying skin {skin.AssetID} to {gameObject.name}");

        // Captured before loading so the old visuals can be unloaded after the swap.
        var oldVisuals = _target.Visuals;

        // If new skin have different source model; spawn new source model and destroy current
        if (_curSkin.SourceModel != skin.SourceModel)
        {
            // For now, it is only applied on pre-game lobby
            // (Since in pre-game lobby network is off we can easily get networkless instances)
            // So we need to spawn new EquipmentSkinOffline model and destroy old one
            if (Utils.IsOffline)
            {
                Logger.Log($"{LogPlayer} {gameObject.name} Spawning new source model and destroying current one!");

                // The new prefab's StartSkin must share this source model, or its own Start would
                // try another swap.
                var tempSkin = skin.SourceModel.GetComponent<EquipmentSkinOffline>();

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

                // Init runs before the new instance's Start, so it picks up the preset flag, the
                // stand and the skin saved above.
                Instantiate(skin.SourceModel, transform.position, transform.rotation, transform.parent).GetComponent<EquipmentSkinOffline>().Init(_presetSkin, _stand);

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

        if (loadInfo == default)
        {
            // A null load leaves the current visuals and _curSkin unchanged.
            OnApplyError($"Couldn't load {nameof(VisualsInfo)} from {skin.name} via Addressables!");

            return;
        }

        // Must run before UpdateVisualsInfo because it copies the transform of the current
        // _target.Visuals.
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
        // Unloaded only after the new visuals are installed.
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
        // Also, when preset skin (active skin by default), we dont need to save it either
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
