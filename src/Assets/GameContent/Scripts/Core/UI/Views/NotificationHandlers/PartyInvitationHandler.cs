/*
 * Fills a notification view with a party invitation and, when OK is pressed, asks the server to
 * join that party. A failure comes back as a new text notification through the notifier.
 */
using MasterServerToolkit.MasterServer;
using MasterServerToolkit.Networking;
using TMPro;
using UnityEngine;

public class PartyInvitationHandler : MonoBehaviour
{
    [SerializeField] NotificationView _view;
    [SerializeField] TMP_Text _text;
    [SerializeField] string _symbol;

    private int _partyId = -1;

    private const string _logStart = "[PartyInvitationHandler]";

    private const ushort JoinPartyOpCode = 122;

    void Awake()
    {
        _view.OKPressed += OnOKPressed;
    }

    void OnDestroy()
    {
        _view.OKPressed -= OnOKPressed;
    }

    public void OnViewInitialized()
    {
        string msg = _view.Message.AsString();
        Logger.Log($"{_logStart} Got party invitation with msg: {msg}");

        string[] arr = msg.Split(';');

        // For "Sam;7" the party id is 7. A missing or non-numeric second part leaves -1, which
        // blocks the join request.
        if (arr.Length < 2 || !int.TryParse(arr[1], out _partyId))
        {
            _partyId = -1;
        }

        //message has the format: name;id
        string nick = arr.Length > 1 ? arr[0] : "ERROR";

        // The name is the first part, but only when a second part exists; a message without a
        // semicolon shows "ERROR".
        _text.text = _text.text.Replace(_symbol, nick);
    }

    private void OnOKPressed()
    {
        Logger.Log($"{_logStart} Trying to accept party invitation");
        if (_partyId == -1)
        {
            Logger.LogError($"{_logStart} party id is not initialized!", this);
            return;
        }

        // Sends the party id with the join opcode and handles the server's answer in the callback.
        Mst.Connection.SendMessage(JoinPartyOpCode, _partyId, OnJoinRequestCallback);
    }

    private void OnJoinRequestCallback(ResponseStatus status, IIncomingMessage response)
    {
        if (status == ResponseStatus.Success)
        {
            return;
        }

        string msg = "Couldn't join. ";

        // A Failed status appends the server's reply text. Any other status that is not a success
        // gets a generic message.
        if (status == ResponseStatus.Failed)
        {
            msg += response.AsString();
        }
        else
        {
            msg += "Something went wrong. Try again later";
        }

        PlayerNotifier.Instance.AddMessageNotification(msg);
    }
}
