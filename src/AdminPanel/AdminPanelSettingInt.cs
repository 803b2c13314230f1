/*
 * Binds minus and plus buttons and a text view to an integer network variable on the admin panel
 * server. A press moves Value by _changeStep within MinMax; a real change is shown and passed
 * through ValueChanged to the subclass, which requests it from the server. Server values return
 * through OnSourceChanged without raising ValueChanged. StartMin keeps the lower bound read at
 * Init, so subclasses can move MinMax at run time.
 */
using UnityEngine.UI;
using Unity.Netcode;
using UnityEngine;
using TMPro;

public abstract class AdminPanelSettingInt : AdminPanelSetting
{
    [SerializeField] private Vector2Int _minMax;
    [SerializeField] private TMP_Text _view;
    [SerializeField] Button _minus;
    [SerializeField] Button _plus;
    [SerializeField] private int _changeStep;

    public class SettingValueChangedEvent : UnityEngine.Events.UnityEvent<int>
    {

    }

    protected const string LogStart = "[AdminPanelSettingInt]";
    protected const string Format = "00";

    private int _value;
    private ClientServerInteractor _interactor;
    private GameModeInfo _info;
    private NetworkVariable<int> _source;

    private SettingValueChangedEvent _valueChanged = new SettingValueChangedEvent();

    public SettingValueChangedEvent ValueChanged { get => _valueChanged; set => _valueChanged = value; }

    public int Value
    {
        get => _value;

        protected set
        {
            if(_value == value)
                return;

            // Example: with range 2 to 10, step 2 and value 10, pressing plus gives 12, which is
            // clamped to 10; that equals the current value, so no request is sent.
            int val = Mathf.Clamp(value, MinMax.x, MinMax.y);

            if(_value == val)
                return;

            _value = val;
            _view.text = _value.ToString(Format);

            ValueChanged?.Invoke(_value);
        }
    }

    protected ClientServerInteractor Interactor => _interactor;

    protected AdminPanelServer Server => _interactor.AdminPanelServer;

    protected GameModeInfo ModeInfo => _info;

    protected Vector2Int MinMax { get => _minMax; set => _minMax = value; }

    protected int StartMin => _startMin;

    private int _startMin;

    public override void Init(ClientServerInteractor interactor, GameModeInfo info)
    {
        Dispose();

        _info = info;

        // Captured here, before InitInteractor lets a subclass start moving MinMax.
        _startMin = _minMax.x;

        _minus.onClick.AddListener(Subtract);
        _plus.onClick.AddListener(Add);
        _valueChanged.AddListener(OnValueChanged);

        InitInteractor(interactor);

        InitServer(Server);
    }

    public override void UpdateInteractableState(bool interactable)
    {
        _minus.interactable = interactable;
        _plus.interactable = interactable;
    }

    protected virtual void InitInteractor(ClientServerInteractor interactor)
    {
        _interactor = interactor;
    }

    protected void InitSource(NetworkVariable<int> source)
    {
        _source = source;

        source.OnValueChanged += OnSourceChanged;
        // Syncs the current server value at once; subclasses copy it into ModeInfo from there.
        OnSourceChanged(0, source.Value);
    }

    public override void Dispose()
    {
        _minus.onClick.RemoveAllListeners();
        _plus.onClick.RemoveAllListeners();
        _valueChanged.RemoveAllListeners();

        if(_source != null)
        {
            _source.OnValueChanged -= OnSourceChanged;
        }
    }

    protected virtual void OnSourceChanged(int prev, int cur)
    {
        _value = cur;
        // Format "00" pads to two digits: 5 shows as "05", and 120 as "120".
        _view.text = cur.ToString(Format);
    }

    private void Add()
    {
        Value += _changeStep;
    }

    private void Subtract()
    {
        Value -= _changeStep;
    }

    protected abstract void InitServer(AdminPanelServer server);

    protected abstract void OnValueChanged(int value);
}
