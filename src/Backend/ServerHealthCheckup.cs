/*
 * Shuts down the server process when its master connection looks unhealthy: when the master server
 * stops, when the connector reports a failed connection, or when a periodic checkup message comes
 * back with anything other than success. Awake converts the interval, subscribes to those events
 * and starts CheckLoop. Every interval, the loop sends checkup message 135 as long as a connected
 * connection exists. OnDestroy stops the loop through both the _active flag and the cancellation
 * token, and unsubscribes.
 */
using MasterServerToolkit.MasterServer;
using MasterServerToolkit.Networking;
using System;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

public class ServerHealthCheckup : MonoBehaviour
{
    [SerializeField] private ClientToMasterConnector _connector;
    [SerializeField] private float _checkInterval;
    private const string _logStart = "[ServerHealthCheckup]";
    private bool _active = true;
    private int _checkIntervalMS;
    private CancellationTokenSource _cancellationTokenSource;

    #region Unity Event Functions

    private void Awake()
    {
        // Converts seconds to milliseconds for Task.Delay. For example, 2.5 s becomes 2500 ms.
        _checkIntervalMS = (int)TimeSpan.FromSeconds(_checkInterval).TotalMilliseconds;
        MasterServerBehaviour.OnMasterStoppedEvent += OnServerStopped;
        _connector.OnConnectionFailedEvent.AddListener(OnConnectionFailed);

        _cancellationTokenSource = new CancellationTokenSource();
        // The loop isn't awaited. It runs alongside the component until it is stopped.
        CheckLoop(_cancellationTokenSource.Token);
    }

    private void OnDestroy()
    {
        _active = false;
        _cancellationTokenSource.Cancel();
        _cancellationTokenSource.Dispose();
        MasterServerBehaviour.OnMasterStoppedEvent -= OnServerStopped;
        _connector.OnConnectionFailedEvent.RemoveListener(OnConnectionFailed);
        enabled = false;
    }

    #endregion

    private async Task CheckLoop(CancellationToken token)
    {
        while (_active)
        {
            // The token is checked only before each wait and isn't passed to Task.Delay, so a stop
            // request takes effect once the current delay ends. _active is cleared as well, which
            // also ends the while loop.
            if (token.IsCancellationRequested)
            {
                Logger.Log($"[ServerHealthCheckup] CheckLoop task is cancelled");
                return;
            }

            await Task.Delay(_checkIntervalMS);

            // A missing or dropped connection only skips this round. Quitting for failures comes
            // from the event handlers and the checkup callback.
            if (_connector.Connection == null)
            {
                Logger.Log($"[ServerHealthCheckup] Mst connection is null!");
                continue;
            }

            if (!_connector.Connection.IsConnected)
            {
                Logger.Log($"[ServerHealthCheckup] Not connected!");
                continue;
            }

            Checkup();
        }
    }

    private void OnServerStopped(MasterServerBehaviour master)
    {
        Logger.Log($"[ServerHealthCheckup] Master stopped!");
        Quit();
    }

    private void OnConnectionFailed()
    {
        Logger.Log($"[ServerHealthCheckup] Connection failed!");
        Quit();
    }

    private void Checkup()
    {
        if (!_active)
        {
            return;
        }

        IOutgoingMessage message = MessageHelper.Create(135);
        // The checkup carries the connection peer's id as its AckRequestId.
        message.AckRequestId = _connector.Connection.Peer.Id;
        _connector.Connection.SendMessage(message, CheckupCallback);
    }

    private void CheckupCallback(ResponseStatus status, IIncomingMessage response)
    {
        Logger.Log($"{_logStart} Checkup callback status: {status}");
        // Any status other than Success, a timeout included, quits the application.
        if (status != ResponseStatus.Success)
        {
            Logger.Log($"[ServerHealthCheckup] Callback wasn't successfull!");
            Quit();
        }
    }

    private void Quit()
    {
        Logger.Log($"QUITTING QUITTING QUITTING [ServerHealthCheckup] QUITTING QUITTING QUITTING");
        Application.Quit();
    }
}
