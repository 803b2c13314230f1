/*
 * Ties the master-server connection to application focus. On regaining focus it reconnects. On
 * losing focus it disconnects, except while solo matchmaking, party matchmaking or network
 * starting is in progress. Releasing the F key toggles this whole behaviour on or off.
 */
using MasterServerToolkit.MasterServer;
using MasterServerToolkit.Utils;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

public class ConnectionFocusHandler : MonoBehaviour
{
    private NetworkStarter _networkStarter;

    private bool _active;

    private const string _logStart = "[ConnectionFocusHandler]";

    private void Start()
    {
        _active = true;
        _networkStarter = NetworkManager.Singleton.GetComponent<NetworkStarter>();
    }

    private void Update()
    {
        // Without a keyboard device the toggle cannot be used, but focus handling still runs.
        if (Keyboard.current is null) return;
        if (Keyboard.current.fKey.wasReleasedThisFrame)
        {
            _active = !_active;
            string verb = _active ? "Enabled" : "Disabled";
            Logger.Log($"{_logStart} {verb}!");
        }
    }

    private void OnApplicationFocus(bool hasFocus)
    {
        if (!_active) return;

        if (hasFocus)
        {
            ClientToMasterConnector.Instance.Reconnect();
        }
        else
        {
            // A connection attempt that has not completed yet is stopped even when one of the
            // checks below returns early.
            if(!ClientToMasterConnector.Instance.Connection.IsConnected)
            {
                ClientToMasterConnector.Instance.StopConnectionProcess();
            }
            if(ClientMasterInteractor.Instance.SearchInProgress)
            {
                // do not disconnect during the matchmaking process
                return;
            }
            if(PlayerParty.ExistsAndInitialized && PlayerParty.Instance.Matchmaking)
            {
                // do not disconnect during the party matchmaking process
                return;
            }
            if (_networkStarter != null && _networkStarter.ConnectionInProgress)
            {
                // do not disconnect during the network starting process
                return;
            }
            ClientToMasterConnector.Instance.Disconnect();
        }
    }
}
