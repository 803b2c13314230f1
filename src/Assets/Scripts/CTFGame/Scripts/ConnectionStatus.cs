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
        if (SingletonBehaviour<ClientToMasterConnector>.Instance == null)
        {
            return;
        }
        for (int i = 0; i < _statusViews.Count; i++)
        {
            _statusViews[i].Init();
        }
        SingletonBehaviour<ClientToMasterConnector>.Instance.OnConnectionOpenEvent.AddListener(OnConnectionOpened);
        SingletonBehaviour<ClientToMasterConnector>.Instance.OnConnectionCloseEvent.AddListener(OnConnectionClosed);
        SingletonBehaviour<ClientToMasterConnector>.Instance.OnConnectionFailedEvent.AddListener(OnConnectionClosed);
        if(SingletonBehaviour<ClientToMasterConnector>.Instance.Connection.IsConnected)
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
        if (SingletonBehaviour<ClientToMasterConnector>.Instance != null)
        {
            SingletonBehaviour<ClientToMasterConnector>.Instance.OnConnectionOpenEvent.RemoveListener(OnConnectionOpened);
            SingletonBehaviour<ClientToMasterConnector>.Instance.OnConnectionCloseEvent.RemoveListener(OnConnectionClosed);
            SingletonBehaviour<ClientToMasterConnector>.Instance.OnConnectionFailedEvent.RemoveListener(OnConnectionClosed);
        }
    }

    private void OnConnectionOpened()
    {
        if (SingletonBehaviour<ClientToMasterConnector>.Instance.Connection.IsConnected)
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
        if(!SingletonBehaviour<ClientToMasterConnector>.Instance.Connection.IsConnected)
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
