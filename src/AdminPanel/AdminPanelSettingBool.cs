/*
 * Binds a UI Toggle to a boolean network variable on the admin panel server. A click goes through
 * OnToggle, Value and ValueChanged to the subclass's OnValueChanged, which requests the change.
 * Server values come back through OnSourceChanged, which updates the field and the toggle without
 * raising ValueChanged.
 */
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public abstract class AdminPanelSettingBool : AdminPanelSetting
{
    [SerializeField] private Toggle _toggle;

    public class SettingValueChangedEvent : UnityEngine.Events.UnityEvent<bool>
    { 
    
    }

    protected const string LogStart = "[AdminPanelSettingBool]";

    private bool _value;
    private ClientServerInteractor _interactor;
    private GameModeInfo _info;
    private NetworkVariable<bool> _source;

    private SettingValueChangedEvent _valueChanged = new SettingValueChangedEvent();

    public SettingValueChangedEvent ValueChanged { get => _valueChanged; set => _valueChanged = value; }

    public bool Value
    {
        get => _value;

        protected set
        {
            if(_value == value)
                return;

            bool val = value;

            if(_value == val)
                return;

            _value = val;

            ValueChanged?.Invoke(_value);
        }
    }

    protected ClientServerInteractor Interactor => _interactor;

    protected AdminPanelServer Server => _interactor.AdminPanelServer;

    protected GameModeInfo ModeInfo => _info;

    public override void Init(ClientServerInteractor interactor, GameModeInfo info)
    {
        // Clears listeners from an earlier Init, so a second call does not stack handlers.
        Dispose();

        _info = info;   

        _toggle.onValueChanged.AddListener(OnToggle);
        _valueChanged.AddListener(OnValueChanged);

        // The interactor is stored before InitServer because Server reads it. _info is set first
        // because InitSource fires OnSourceChanged at once, and subclasses use that to write
        // ModeInfo.
        InitInteractor(interactor);

        InitServer(Server);
    }

    public override void UpdateInteractableState(bool interactable)
    {
        _toggle.interactable = interactable;
    }

    protected virtual void InitInteractor(ClientServerInteractor interactor)
    {
        _interactor = interactor;
    }

    protected void InitSource(NetworkVariable<bool> source)
    {
        _source = source;
        
        source.OnValueChanged += OnSourceChanged;
        OnSourceChanged(false, source.Value);
    }

    public override void Dispose()
    {
        _toggle.onValueChanged.RemoveAllListeners();
        _valueChanged.RemoveAllListeners();

        if(_source != null)
        {
            _source.OnValueChanged -= OnSourceChanged;
        }
    }

    protected virtual void OnSourceChanged(bool prev, bool cur)
    {
        // Writing _value first matters: setting isOn fires OnToggle, and the setter then sees an
        // equal value and returns, so a server update is not echoed back as a new request.
        _value = cur;
        _toggle.isOn = cur;
    }

    private void OnToggle(bool value)
    {
        Value = value;
    }

    protected abstract void InitServer(AdminPanelServer server);

    protected abstract void OnValueChanged(bool value);
}
