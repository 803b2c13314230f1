/*
 * Starts the Netcode client toward the address and port held by ClientMasterInteractor. It tracks
 * a connection-in-progress flag, which Netcode's connect and disconnect callbacks clear, with the
 * subscriptions kept only while the component is enabled.
 */
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;

public class NetworkStarter : MonoBehaviour
{
    private NetworkManager _networkManager;

    public bool ConnectionInProgress { get; private set; }

    private void Awake()
    {
        _networkManager = GetComponent<NetworkManager>();
    }

    private void OnEnable()
    {
        // Disconnect is handled too, so a failed attempt also clears the flag.
        _networkManager.OnClientConnectedCallback += OnConnectionFinished;
        _networkManager.OnClientDisconnectCallback += OnConnectionFinished;
    }

    private void OnDisable()
    {
        _networkManager.OnClientConnectedCallback -= OnConnectionFinished;
        _networkManager.OnClientDisconnectCallback -= OnConnectionFinished;
    }

    public void StartClient()
    {
        // A second start is refused while an attempt is pending or the manager is already
        // listening.
        if (ConnectionInProgress || _networkManager.IsListening)
            return;

        var master = ClientMasterInteractor.Instance;
        GetComponent<UnityTransport>().SetConnectionData(master.Address, master.Port);
        Logger.Log($"[NetworkStarter] Connecting to {master.Address}:{master.Port}");
        ConnectionInProgress = true;
        // If StartClient fails at once, the flag is cleared here rather than left waiting for a
        // callback.
        if (!_networkManager.StartClient())
            ConnectionInProgress = false;
    }

    private void OnConnectionFinished(ulong clientId)
    {
        ConnectionInProgress = false;
    }
}
