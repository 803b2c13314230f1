/*
 * Master-side version gate for connecting peers. Awake publishes the build version as
 * Mst.Args.RoomTargetVersion. Only when ValidateVersion is set does it subscribe to peer
 * connections and to the health-check connector. Once that connector has opened, each new peer
 * gets opcode 105 through Utils.W1. The peer's "version;type" reply is checked, the verdict is
 * sent back on opcode 106 as "True" or "False", and a rejected peer's disconnect is also passed to
 * Utils.W1.
 */
using MasterServerToolkit.MasterServer;
using MasterServerToolkit.Networking;
using System;
using UnityEngine;

public class GameVersionValidatorMaster : MonoBehaviour
{
    [SerializeField] private MasterServerBehaviour _master;
    [SerializeField] private PopupBuildInfo _buildInfo;
    [SerializeField] private ClientToMasterConnector _healthCheckupConnector;

    private const string _logStart = "[GameVersionValidatorMaster]";
    private const ushort _validateGameVersionOpCode = 105;
    private const ushort _validateGameVersionResultOpCode = 106;
    private bool _checkupConnected;
    private int _version;

    #region UNITY_FUNCS
    private void Awake()
    {
        // Set even when validation is off.
        Mst.Args.RoomTargetVersion = _buildInfo.Version.Trim();
        if (!Mst.Args.ValidateVersion) return;

        _healthCheckupConnector.OnConnectionOpenEvent.AddListener(OnCheckupConnected);
        _master.OnPeerConnectedEvent += OnConnected;

        // Any override of 0 or more replaces the build version.
        if (Mst.Args.VersionOverride > -1)
            _version = Mst.Args.VersionOverride;
        else
            _version = int.Parse(_buildInfo.Version);

        Logger.Log($"{_logStart} Game version: {_version}");
    }
    private void OnDestroy()
    {
        _healthCheckupConnector.OnConnectionOpenEvent.RemoveListener(OnCheckupConnected);
        _master.OnPeerConnectedEvent -= OnConnected;
    }
    #endregion

    #region MY
    private void OnCheckupConnected()
    {
        _checkupConnected = true;
    }
    private void OnConnected(IPeer peer)
    {
        // Peers that connect before the health-check connection opens are never checked.
        if (!_checkupConnected) return;

        Action action = () =>
        {
            // The peer may have left before this runs.
            if (!peer.IsConnected) return;
            Logger.Log($"{_logStart} Peer {peer.Id} connected! Checking its game version.");
            var msg = MessageHelper.Create(_validateGameVersionOpCode);
            msg.AckRequestId = peer.Id;
            peer.SendMessage(msg, (status, response) => OnValidateGameVersionCallback(peer, status, response));
        };
        Utils.W1(action);
    }
    private void OnValidateGameVersionCallback(IPeer peer, ResponseStatus status, IIncomingMessage response)
    {
        // A failed or timed-out request leaves ok false, so the peer is rejected.
        var ok = status == ResponseStatus.Success;
        var verOk = false;
        if (ok)
        {
            try
            {
                var arr = response.AsString().Split(';');
                Logger.Log($"{_logStart} Peer {response.Peer.Id} Game version: {arr[0]}; Build type: {arr[1]}");
                // Spawners pass whatever version they report.
                if (arr[1] == "Spawner") 
                    verOk = true;
                else
                    verOk = int.Parse(arr[0]) == _version;
            }
            catch (Exception e)
            {
                Logger.LogException(e, nameof(OnValidateGameVersionCallback));
            }
            if (!verOk)
                Logger.Log($"{_logStart} Peer {response.Peer.Id} game is outdated! Disconnecting.");
        }
        else
            Logger.Log($"{_logStart} Peer {peer.Id} " +
                       $"didn't respond to game version check! Disconnecting.");

        if (peer.IsConnected)
        {
            // Both values are bools, so & gives the same result as &&.
            var okOk = ok & verOk;
            // bool.ToString gives "True" or "False", which the peer compares with true.ToString().
            peer.SendMessage(_validateGameVersionResultOpCode, okOk.ToString());
            if (!okOk)
                Utils.W1(() => { Disconnect(peer); });
        }
    }
    private void Disconnect(IPeer peer)
    {
        // The peer may already have gone by the time the disconnect runs.
        if (!peer.IsConnected) return;
        peer.Disconnect("Game is outdated");
    }
    #endregion
}
