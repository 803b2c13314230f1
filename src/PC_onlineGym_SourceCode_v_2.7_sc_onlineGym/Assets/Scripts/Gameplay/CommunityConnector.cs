/*
 * Lets the user type a master server IP: on a non-empty submit it stops any running connection
 * attempt on the ClientToMasterConnector singleton. It then starts a new one to that IP on the
 * connector's own ServerPort.
 */
using TMPro;
using UnityEngine;
using MasterServerToolkit.Utils;
using MasterServerToolkit.MasterServer;

public class CommunityConnector : MonoBehaviour
{
    [SerializeField] private TMP_InputField _inputField;
    private ClientToMasterConnector Connector => ClientToMasterConnector.Instance;

    private void OnEnable()
    {
        // Removing before adding keeps a single listener when OnEnable runs more than once.
        _inputField.onSubmit.RemoveListener(OnSubmitHappened);
        _inputField.onSubmit.AddListener(OnSubmitHappened);
    }
    private void OnDisable() => _inputField.onSubmit.RemoveListener(OnSubmitHappened);
    private void OnSubmitHappened(string value)
    {
        if (string.IsNullOrEmpty(value)) return;
        Disconnect();
        Connect(value);
    }
    private void Disconnect()
    {
        if (Connector)
        {
            Connector.StopConnectionProcess();
        }
    }
    private void Connect(string ip)
    {
        var serverIp = ip;
        var serverPort = Connector.ServerPort;

        Connector.SetIpAddress(serverIp);
        Connector.StartConnection(serverIp, serverPort, 5);
    }
}
