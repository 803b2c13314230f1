/*
 * Connection-status views. StatusView declares Open and Close and gives virtual, empty Unity
 * lifecycle hooks for subclasses to override. StatusViewText writes an open or close message to a
 * label, optionally tinted. StatusViewDot keeps the label's own text for both states.
 */
using TMPro;
using UnityEngine;


public abstract class StatusView : MonoBehaviour
{
    #region Public Methods
    public abstract void Open();
    public abstract void Close();
    #endregion


    #region Protected Methods
    protected virtual void Awake()
    {

    }

    protected virtual void OnEnable()
    {

    }

    protected virtual void OnDisable()
    {

    }

    protected virtual void Start()
    {

    }

    protected virtual void Update()
    {

    }

    protected virtual void OnDestroy()
    {

    }
    #endregion

    public virtual void Init()
    {

    }
}

public class StatusViewText : StatusView
{
    #region Serializable Variables
    [SerializeField] private TMP_Text _text;
    [SerializeField] private string _openText = "Connected";
    [SerializeField] private string _closeText = "Not Connected";

    [SerializeField] private bool _useColors = false;
    [SerializeField] private Color _connectedColor = Color.green;
    [SerializeField] private Color _notConnectedColor = Color.red;

    [SerializeField] private bool _addUpdateNotice;
    #endregion


    #region Properties
    protected TMP_Text Text => _text;
    #endregion


    #region Public Methods
    protected void SetText(string open, string close)
    {
        _openText = open;
        _closeText = close;
    }

    public void UpdateView(TMP_Text text) 
    {
        _text = text;
    }

    public override void Open()
    {
        // Utils.ToColor wraps the text only when _useColors is set. Otherwise the plain text is
        // shown.
        _text.text = _useColors ? Utils.ToColor(_openText, _connectedColor) : _openText;
    }

    public override void Close()
    {
        if (_addUpdateNotice && ClientMasterInteractor.Instance != null && !ClientMasterInteractor.Instance.UpToDate)
            _closeText = "Update required!";
        
        _text.text = _useColors ? Utils.ToColor(_closeText, _notConnectedColor) : _closeText;
    }
    #endregion
}

public class StatusViewDot : StatusViewText
{
    public override void Init()
    {
        // Captures the label's current text as both messages, so Open and Close differ only by
        // color when _useColors is on. This must run after the label is assigned.
        SetText(Text.text, Text.text);
        base.Init();
    }
}
