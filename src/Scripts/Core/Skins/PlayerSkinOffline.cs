/*
 * Runs the same skin apply flow as the networked player component, without a network variable. On
 * a server build it removes itself in Awake. Otherwise it applies the picked skin from Skins when
 * offline, or online when the PlayerData's network player is local. Offline, it also follows
 * PickedSkinChanged. Apply loads a SkinInfo by asset ID, copies mesh and materials by renderer
 * index, and keeps the loaded object as a hidden child, unloading the previous one.
 */
using Unity.Collections;
using Unity.Netcode;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

public class PlayerSkinOffline : MonoBehaviour, ISkinnable
{
    /// <summary>
    /// Supplies NetworkPlayer, which Start uses to decide whether this is the local player online.
    /// </summary>
    [SerializeField]
    private PlayerData _data;
    [SerializeField]
    private List<Renderer> _renderers = new List<Renderer>();
    [SerializeField]
    private ItemCategory _category;
    [SerializeField]
    private PersonViews _view;
    [SerializeField]
    private SkinItem _startSkin;
    [SerializeField]
    private SkinItem _testSkin;

    private const string _logStart = "[PlayerSkinOffline]";

    // Skin data
    private SkinItem _curSkin;
    // Skin gameobject
    private GameObject _curSkinInstance;

    private bool _presetSkin;
    private PresetStand _stand;

    protected PersonViews View => _view;
    protected List<Renderer> Renderers => _renderers;

    private string LogPlayer => $"{_logStart} [Player {Utils.LocalClientId}]";

    public ItemCategory Category => _category;
    public SkinItem CurrentSkin => _curSkin;

    private void Awake()
    {
        // Destroy(this) removes only this component. OnDestroy still runs, which is why it repeats
        // the server check.
        if (Utils.IsServer)
        {
            Destroy(this);
            return;
        }

        _curSkin = _startSkin;
    }

    public void Init(bool presetSkin, PresetStand stand)
    {
        _presetSkin = presetSkin;
        _stand = stand;

        if (_stand != null)
            _stand.Register(this);
    }

    private void Start()
    {
        // Preset instances never load the picked skin by themselves.
        if (_presetSkin)
            return;

        if (Utils.IsOffline)
        {
            Skins.Instance.PickedSkinChanged += OnPickedSkinChanged;
            OnSpawn();
        }
        else
        {
            // Online, only the local player's copy applies the picked skin, and it does not follow
            // later changes.
            if (_data.NetworkPlayer.IsLocalPlayer)
                OnSpawn();
        }
    }

    private void OnDestroy()
    {
        if (Utils.IsServer)
            return;

        if (Skins.Instance != null)
            Skins.Instance.PickedSkinChanged -= OnPickedSkinChanged;

        if (_curSkinInstance != null)
            AssetLoader.Unload(_curSkinInstance);
    }

    private void OnSpawn()
    {
        if (Skins.Instance == null)
        {
            Logger.LogError($"{LogPlayer} Skins.Instance is null!", this);
            return;
        }

        Logger.Log($"{LogPlayer} OnSpawn");

        // Get pod balls skin that player has previously picked
        if (Skins.Instance.TryGetPickedSkin(_category, out SkinItem skin))
        {
            // Offline, OnApplySuccess saves this skin back through Skins.
            Apply(skin);
        }
    }

    /// <summary>
    /// Changes character's visuals
    /// </summary>
	public async void Apply(SkinItem skin)
    {
        if (_renderers.Count == 0)
        {
            Logger.Log($"{LogPlayer} {name} Renderers list is empty. Disabling!");
            enabled = false;
            return;
        }

        if (_renderers[0] == null)
        {
            Logger.Log($"{LogPlayer} {name} First renderer is null. Disabling!");
            enabled = false;
            return;
        }

        // The same skin reference skips loading. _curSkin changes only after a successful apply.
        if (_curSkin == skin)
        {
            return;
        }

        Logger.Log($"{LogPlayer} Applying skin {skin.AssetID} to {gameObject.name}");

        // The caller does not wait for this. The apply finishes after the load completes.
        SkinInfo skinInfo = await PrepareToApply(skin);

        if (skinInfo == null)
        {
            OnApplyError($"Couldn't load SkinInfo from {skin.name} via Addressables!");
            return;
        }

        ProcessApply(skin, skinInfo, OnApplyError, OnApplySuccess);
    }

    protected virtual async Task<SkinInfo> PrepareToApply(SkinItem skin)
    {
        return await AssetLoader.LoadWithType<SkinInfo>(skin.AssetID);
    }

    protected virtual void ProcessApply(SkinItem skin, SkinInfo skinInfo, Action<string> onError, Action<SkinItem, GameObject> onSuccess)
    {
        // Actual skin info applying logic

        List<RendererInfo> infoRenderers = skinInfo.GetInfoForView(_view);

        // Renderers and infos are paired by index, so any difference in count stops the apply
        // before anything changes.
        if (infoRenderers.Count != _renderers.Count)
        {
            onError?.Invoke($"Renderers counts are different! Count: {_renderers.Count}; infoRenderers count: {infoRenderers.Count}");
            return;
        }

        for (int i = 0; i < infoRenderers.Count; i++)
        {
            // A null renderer is skipped but keeps its index, so later pairs stay aligned.
            if (_renderers[i] == null)
                continue;

            if (_renderers[i] is SkinnedMeshRenderer skinnedRenderer)
            {
                skinnedRenderer.sharedMesh = infoRenderers[i].Mesh;
                skinnedRenderer.materials = infoRenderers[i].Materials;
            }
            else if (_renderers[i] is MeshRenderer meshRenderer)
            {
                // A MeshRenderer gets its mesh through the MeshFilter on the same GameObject.
                meshRenderer.GetComponent<MeshFilter>().sharedMesh = infoRenderers[i].Mesh;
                meshRenderer.materials = infoRenderers[i].Materials;
            }
        }

        onSuccess?.Invoke(skin, skinInfo.gameObject);
    }

    private void OnApplyError(string msg)
    {
        Logger.LogError($"{LogPlayer} {msg}", this);
    }

    private void OnApplySuccess(SkinItem skin, GameObject instance)
    {
        // The previous skin's loaded instance is unloaded before the new one replaces it.
        if (_curSkinInstance != null)
            AssetLoader.Unload(_curSkinInstance);

        _curSkin = skin;
        _curSkinInstance = instance;

        Logger.Log($"{LogPlayer} Setting parent of {instance.name} to {this.name}!");
        _curSkinInstance.transform.SetParent(this.transform);
        _curSkinInstance.SetActive(false);

        // Online this never saves, because Utils.IsOffline is false.
        if (Utils.IsOffline && !_presetSkin)
            Skins.Instance.SavePickedSkin(_curSkin, false);

        Logger.Log($"{LogPlayer} Skin {_curSkin.name} was successfully applied!");
    }

    private void OnPickedSkinChanged(SkinItem skin)
    {
        // Only skins of this component's category are applied.
        if (skin.Category == _category)
            Apply(skin);
    }
}
