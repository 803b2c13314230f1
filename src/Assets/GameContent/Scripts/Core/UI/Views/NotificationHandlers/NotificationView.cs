/*
 * A timed notification panel. Init binds it to its follow points and message, starts the countdown
 * and raises Initialized so handlers can read the message. While shown, Update drains the timer
 * and the fill indicator. When the timer reaches zero it acts as an X press. Either button raises
 * its event and hides the view, and hiding destroys the object, which raises Destroying.
 */
using MasterServerToolkit.Networking;
using NaughtyAttributes;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class NotificationView : FollowContainer
{
    [SerializeField] Smooth_Follow _follow;
    [SnapRange(.5f, 60, 0.1f)]
    [SerializeField] float _timeout;
    [SerializeField] Image _timeoutIndicator;

    [SerializeField] bool _useTextFromMsg = true;
    [ShowIf("_useTextFromMsg", false)]
    [SerializeField] TMP_Text _textView;

    float _timer;

    IIncomingMessage _msg;

    public IIncomingMessage Message => _msg;

    public UnityEvent Initialized;
    public event UnityAction OKPressed;
    public event UnityAction XPressed;
    public event UnityAction<NotificationView> Destroying;

    public void Init(Transform targetPoint, Transform hidePoint, IIncomingMessage msg)
    {
        Init(_follow, targetPoint, hidePoint, true);
        _follow.to = targetPoint;

        _msg = msg;
        _timer = _timeout;

        if (_useTextFromMsg)
        {
            _textView.text = msg.AsString();
        }

        Initialized?.Invoke();
    }

    void OnDestroy()
    {
        Destroying?.Invoke(this);
    }

    void Update()
    {
        if (Hidden)
        {
            return;
        }

        // Running out of time counts as declining, so an ignored notification raises XPressed just
        // as the X button does.
        if (_timer <= 0)
        {
            _timer = _timeout;

            XBtnPressed();
            return;
        }
        
        _timer -= Time.deltaTime;

        // The fill goes from 1 down to 0; with a 10 s timeout and 2.5 s left, it is 0.25.
        _timeoutIndicator.fillAmount = _timer / _timeout;
    }

    public override void UpdateVisualState(bool state)
    {
        if (!state)
        {
            // Hiding destroys the view, so each view is shown only once, and its Destroying event
            // tells the viewer it is free.
            Destroy(gameObject);
        }
    }

    public void OKBtnPressed()
    {
        OKPressed?.Invoke();
        Hide();
    }

    public void XBtnPressed()
    {
        XPressed?.Invoke();
        Hide();
    }
}
