/*
 * Sends batches of zero-filled messages with op code 110 over the master connection and logs each
 * reply. It sends once at Start, or every frame when _sendConstantly is set. Each batch is
 * _msgPerSend messages of _msgSizeBytes bytes.
 */
using MasterServerToolkit.MasterServer;
using MasterServerToolkit.Networking;
using UnityEngine;

public class MasterMsgSpammer : MonoBehaviour
{
    [SerializeField]
    private int _msgSizeBytes = default;
    [SerializeField]
    private int _msgPerSend = default;
    [SerializeField]
    private bool _sendConstantly = default;

    private const string _logStart = "[MasterMsgSpammer]";

    private void Start()
    {
        if (!_sendConstantly)
        {
            Spam(_msgSizeBytes, _msgPerSend);
        }
    }

    private void Update()
    {
        if (!_sendConstantly)
        {
            return;
        }

        Spam(_msgSizeBytes, _msgPerSend);
    }

    private void Spam(int size, int amount)
    {
        // When not connected, the batch is skipped with an error. In constant mode, that error
        // repeats every frame.
        if (!Mst.Connection.IsConnected)
        {
            Logger.LogError($"{_logStart} Not connected to master!");
            return;
        }

        for (var i = 0; i < amount; i++)
        {
            byte[] b = new byte[size];

            var msg = MessageHelper.Create(110, b);
            // Each message carries the peer's own id as its AckRequestId.
            msg.AckRequestId = Mst.Connection.Peer.Id;

            Mst.Connection.SendMessage(msg, OnSpamTestCallback);
        }
    }

    private void OnSpamTestCallback(ResponseStatus status, IIncomingMessage response)
    {
        // The reply body is read as an int for the log line.
        Logger.Log($"{_logStart} Msg {response.AsInt()} callback! Status is: {status}");
    }
}
