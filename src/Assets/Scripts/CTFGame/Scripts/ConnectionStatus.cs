/*
 * Mirrors the master-server connection state onto a list of StatusView objects. Start initializes
 * the views and subscribes to the connector's open, close and failed events, with a failed
 * connection shown the same way as a closed one. Start then applies the current state at once, so
 * the views are correct even if the connection changed before this component started. Each handler
 * re-checks IsConnected and only updates the views when the event agrees with the real state;
 * otherwise it logs the mismatch. OnDestroy removes the same three listeners.
 */
using MasterServerToolkit.MasterServer;
using MasterServerToolkit.Utils;
using System.Collections.Generic;
using UnityEngine;

public class ConnectionStatus : MonoBehaviour
{
    [SerializeField]
    private List<StatusView> _statusViews = new List<StatusView>();

    private const string _logStart = "[ConnectionStatus]";

    private void Start()
    {
        // With no connector instance, the views are neither initialized nor subscribed and keep
        // their default look.
        if (ClientToMasterConnector.Instance == null)
        {
            return;
        }
        for (int i = 0; i < _statusViews.Count; i++)
        {
            _statusViews[i].Init();
        }
        ClientToMasterConnector.Instance.OnConnectionOpenEvent.AddListener(OnConnectionOpened);
        ClientToMasterConnector.Instance.OnConnectionCloseEvent.AddListener(OnConnectionClosed);
        // A failed connection uses the closed handler, so the views show it as disconnected.
        ClientToMasterConnector.Instance.OnConnectionFailedEvent.AddListener(OnConnectionClosed);
        if(ClientToMasterConnector.Instance.Connection.IsConnected)
        {
            OnConnectionOpened();
        }
        else
        {
            OnConnectionClosed();
        }
    }

    private void OnDestroy()
    {
        // Removes exactly the listeners added in Start, including the closed handler registered on
        // the failed event.
        if (ClientToMasterConnector.Instance != null)
        {
            ClientToMasterConnector.Instance.OnConnectionOpenEvent.RemoveListener(OnConnectionOpened);
            ClientToMasterConnector.Instance.OnConnectionCloseEvent.RemoveListener(OnConnectionClosed);
            ClientToMasterConnector.Instance.OnConnectionFailedEvent.RemoveListener(OnConnectionClosed);
        }
    }

    private void OnConnectionOpened()
    {
        if (ClientToMasterConnector.Instance.Connection.IsConnected)
        {
            Logger.Log($"{_logStart} Mst Connection Opened!");
            for (int i = 0; i < _statusViews.Count; i++)
            {
                _statusViews[i].Open();
            }
        }
        else
        {
            Logger.Log($"{_logStart} On Connection Opened happened but IsConnected = false!");
        }
    }

    private void OnConnectionClosed()
    {
        if(!ClientToMasterConnector.Instance.Connection.IsConnected)
        {
            Logger.Log($"{_logStart} Mst Connection Closed!");
            for (int i = 0; i < _statusViews.Count; i++)
            {
                _statusViews[i].Close();
            }
        }
        else
        {
            Logger.Log($"{_logStart} On Connection Closed happened but IsConnected = true!");
        }
    }
}
