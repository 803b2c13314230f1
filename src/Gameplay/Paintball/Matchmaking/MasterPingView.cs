/*
 * Shows the round-trip ping to the master server after a fixed prefix taken from the label's
 * initial text. While enabled, it listens to the connector's open, close and failed events, and
 * refreshes at once if already connected. It then re-pings every _updateDelay seconds while
 * connected. Closing or failing puts back the bare prefix.
 */
using MasterServerToolkit.MasterServer;
using TMPro;
using UnityEngine;

public class MasterPingView : MonoBehaviour
{
    [SerializeField]
    private TMP_Text _text = default;
    [SerializeField]
    private float _updateDelay;

    private string _pingStart;
    private float _passedTime;

    private void Awake()
    {
        // The prefix is captured in Awake, before any ping text is appended to the label.
        _pingStart = _text.text;
    }

    private void OnEnable()
    {
        // Without a connector instance at enable, no listeners are added, and only the Update
        // timer changes the label.
        if (ClientToMasterConnector.Instance == null)
        {
            return;
        }

        ClientToMasterConnector.Instance.OnConnectionOpenEvent.AddListener(OnConnectionOpened);
        ClientToMasterConnector.Instance.OnConnectionCloseEvent.AddListener(OnConnectionClosed);
        ClientToMasterConnector.Instance.OnConnectionFailedEvent.AddListener(OnConnectionClosed);

        if (ClientToMasterConnector.Instance.Connection.IsConnected)
        {
            OnConnectionOpened();
        }
    }

    private void OnDisable()
    {
        if (ClientToMasterConnector.Instance != null)
        {
            ClientToMasterConnector.Instance.OnConnectionOpenEvent.RemoveListener(OnConnectionOpened);
            ClientToMasterConnector.Instance.OnConnectionCloseEvent.RemoveListener(OnConnectionClosed);
            ClientToMasterConnector.Instance.OnConnectionFailedEvent.RemoveListener(OnConnectionClosed);
        }
    }

    private void Update()
    {
        if (!Mst.Connection.IsConnected)
        {
            return;
        }

        // The timer is tested before it grows. With a delay of 1, a refresh happens on the first
        // frame after more than one second.
        if (_passedTime > _updateDelay)
        {
            UpdatePingInfo();
            _passedTime = 0;
        }

        _passedTime += Time.deltaTime;
    }

    private void OnConnectionOpened()
    {
        UpdatePingInfo();
    }

    private void OnConnectionClosed()
    {
        var info = $"";
        _text.text = _pingStart + info;
    }

    private void UpdatePingInfo()
    {
        string info = string.Empty;

        // The label is written inside the ping callback. Trim drops the leading space when the
        // prefix is empty.
        Utils.Ping(ClientToMasterConnector.Instance.Connection.ConnectionIp, (time) =>
        {
            info = $" {time} ms.";
            _text.text = (_pingStart + info).Trim();
        });
    }
}
