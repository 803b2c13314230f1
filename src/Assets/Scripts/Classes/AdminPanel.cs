/*
 * Client-only panel for private rooms: on the server, or when the room is public, Awake destroys
 * it. Its controls start disabled. InitServerInteractor, called later, subscribes to the server's
 * MadePublic value. If the room is still private, it also requests the join code and initialises
 * every setting. UpdateInteractableState switches the join section, go-public button, settings and
 * layout picker together. MadePublic changes and room-admin changes drive it. Going public updates
 * the local UI first and then calls the server RPC.
 */
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// Admin panel
/// </summary>
public class AdminPanel : MonoBehaviour
{
    [SerializeField] GameObject _joinSection;
    [SerializeField] TMP_Text _joinCodeView;
    [SerializeField] Button _goPublicButton;
    [SerializeField] Transform _settingsContainer;
    [SerializeField] LayoutPicker _layoutPicker;

    const string _logStart = "[AdminPanel]";
    ClientServerInteractor _interactor;
    List<AdminPanelSetting> _settings = new List<AdminPanelSetting>();

    private void Awake()
    {
        // The picker is hidden before the early destroy checks, so it is hidden in every case.
        if (_layoutPicker != null ) { _layoutPicker.gameObject.SetActive(false); }
        if (Utils.IsServer) { Destroy(gameObject); return; }
        // A missing "mst.roomIsPublic" property defaults to false, which means the room counts as
        // private.
        bool isPrivate = !ClientMasterInteractor.Instance.GameInfo.Properties.AsBool("mst.roomIsPublic", false);
        if (!isPrivate) { Destroy(gameObject); return; }
        _goPublicButton.onClick.AddListener(GoPublic);
        // This runs before _settings is filled, so the settings loop is skipped here because the
        // list is still empty.
        UpdateInteractableState(false);
        _settings = _settingsContainer.GetComponentsInChildren<AdminPanelSetting>().ToList();
        Logger.Log($"{_logStart} room private: {isPrivate}");
    }
    private void UpdateInteractableState(bool state)
    {
        _joinSection.SetActive(state);
        _goPublicButton.interactable = state;
        if (_settings.Count > 0)
        {
            for (int i = 0; i < _settings.Count; i++)
            {
                _settings[i].UpdateInteractableState(state);
            }
        }
        _layoutPicker.gameObject.SetActive(state);
        _layoutPicker.Dropdown.interactable = state;
        // Removing before adding keeps repeated calls with true from attaching the handler more
        // than once.
        _layoutPicker.PickedAndLoaded -= UploadCustomLayout;
        if (state) { _layoutPicker.PickedAndLoaded += UploadCustomLayout; }
    }

    private void OnDestroy()
    {
        _goPublicButton.onClick.RemoveAllListeners();
        for (int i = 0; i < _settings.Count; i++)
        {
            _settings[i].Dispose();
        }
        // The subscription only exists if InitServerInteractor found the interactor.
        if (_interactor != null) { _interactor.AdminPanelServer.MadePublic.OnValueChanged -= OnMadePublicChanged; }
        if (_layoutPicker != null) { _layoutPicker.PickedAndLoaded -= UploadCustomLayout; }
    }

    public void InitServerInteractor()
    {
        if (Utils.IsServer) { return; }
        if (_interactor != null) { return; }
        if (ObjectsRegistry.TryGetObjectOfType(typeof(ClientServerInteractor), out MonoBehaviour obj))
        {
            _interactor = (ClientServerInteractor)obj;
            _interactor.AdminPanelServer.MadePublic.OnValueChanged += OnMadePublicChanged;
            if (!_interactor.AdminPanelServer.MadePublic.Value)
            {
                // One-shot: OnJoinCodeChanged unsubscribes itself once the first code arrives.
                _interactor.AdminPanelServer.JoinCodeChanged += OnJoinCodeChanged;
                _interactor.AdminPanelServer.RequestJoinCodeServerRpc(Utils.LocalClientId);
                InitSettings();
            }
            Logger.Log($"{_logStart} Initialized!");
        }
    }

    private void InitSettings()
    {
        GameModeInfo info = ClientMasterInteractor.Instance.ModeInfo;
        for (int i = 0; i < _settings.Count; i++)
        {
            _settings[i].Init(_interactor, info);
        }
    }

    private void OnJoinCodeChanged(string value)
    {
        // Unsubscribing first means later join-code updates no longer change the view.
        _interactor.AdminPanelServer.JoinCodeChanged -= OnJoinCodeChanged;
        _joinCodeView.text = value;
    }

    private void GoPublic()
    {
        // Applies the public state locally right away (cur true, controls off) before the server
        // confirms.
        OnMadePublicChanged(true, true);
        _interactor.AdminPanelServer.GoPublicServerRpc();
    }
    private void OnMadePublicChanged(bool prev, bool cur)
    {
        // The value is negated: cur true (public) gives false, which disables all controls.
        bool madePublic = !cur;
        UpdateInteractableState(madePublic);
        // Mirrors the state into local game info so the property Awake reads stays in step.
        ClientMasterInteractor.Instance.GameInfo.Properties.Set("mst.roomIsPublic", cur);
    }
    public void OnRoomAdminChanged()
    {
        // Admin status alone sets interactability here, whatever the MadePublic value.
        bool interactable = PlayerUtils.LocalPlayer.Network.RoomAdmin;
        UpdateInteractableState(interactable);
    }

    private void UploadCustomLayout()
    {
        Logger.Log($"[AdminPanel] Requesting custom layout upload!");
        // Does nothing until InitServerInteractor has found the interactor.
        if (_interactor != null) { _interactor.CustomLayoutUploadRequest(); }
    }
}
