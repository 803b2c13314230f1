/*
 * Shows an incoming friend request inside a notification view and answers it when the view's OK or
 * X button is pressed. The sender's id is accepted or denied through the friends service.
 */
using TMPro;
using UnityEngine;

public class FriendRequestHandler : MonoBehaviour
{
    [SerializeField] NotificationView _view;
    [SerializeField] TMP_Text _text;
    [SerializeField] string _symbol;

    private const string _logStart = "[FriendRequestHandler]";

    void Awake()
    {
        _view.OKPressed += OnOKPressed;
        _view.XPressed += OnXPressed;
    }

    void OnDestroy()
    {
        _view.OKPressed -= OnOKPressed;
        _view.XPressed -= OnXPressed;  
    }

    public void OnViewInitialized()
    {
        // For a message "42;Sam" the nick is "Sam". Without a semicolon, the placeholder symbol is
        // replaced by "ERROR".
        string[] arr = _view.Message.AsString().Split(';');
        //message has the format: id;nick
        string nick = arr.Length > 1 ? arr[1] : "ERROR";

        _text.text = _text.text.Replace(_symbol, nick);
    }

    private void OnOKPressed()
    {
        //message has the format: id;nick
        string message = _view.Message.AsString();
        Logger.Log($"{_logStart} Accepting friend invite; Message: {message}");
        // The id is the text before the first semicolon, or the whole message if it has none.
        string id = message.Split(';')[0];
        Friends.Instance.AcceptFriendInvite(id);
    }

    private void OnXPressed()
    {
        //message has the format: id;nick
        string message = _view.Message.AsString();
        Logger.Log($"{_logStart} Denying friend invite; Message: {message}");
        string id = message.Split(';')[0];
        Friends.Instance.DenyFriendInvite(id);
    }
}
