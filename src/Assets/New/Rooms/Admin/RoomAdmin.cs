/*
 * Tracks an admin player for non-public rooms. Once the ClientServerInteractor is available, it
 * subscribes to connect and disconnect events. The first player to join while no admin is set
 * becomes admin. When the admin leaves, the role moves to a random remaining client, or back to
 * none. AdminId raises RoomAdminChanged only on a real change.
 */
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;

public class RoomAdmin : MonoBehaviour
{
    [SerializeField] private Game _game;
    private ulong _adminId;
    private ClientServerInteractor _csi;
    private const string _logStart = "[RoomAdmin]";
    public ulong AdminId 
    {
        get => _adminId;
        set 
        {
            if (_adminId == value) 
            { 
                return; 
            }
            _adminId = value;
            Logger.Log($"{_logStart} AdminId changed to {_adminId}");
            RoomAdminChanged?.Invoke(_adminId);
        }
    }

    public event UnityAction<ulong> RoomAdminChanged;

    public void OnCSIAvailable() 
    {
        if(_game.DedicatedServer.RoomIsPublic) 
        {
            return;
        }
        // Guards against subscribing twice when this is called again.
        if (_csi != null) 
        { 
            return; 
        }
        _csi = _game.GameMode.ClientServerInteractor;
        _csi.PlayerConnected += OnPlayerConnected;
        _csi.PlayerDisconnected += OnPlayerDisconnected;
        Logger.Log($"{_logStart} Initialized");
    }

    private void OnDestroy()
    {
        if (_csi != null) 
        {
            _csi.PlayerConnected -= OnPlayerConnected;
            _csi.PlayerDisconnected -= OnPlayerDisconnected;
        }
    }

    private void OnPlayerConnected(ulong id) 
    {
        if (_game.DedicatedServer.RoomIsPublic)
        {
            return;
        }
        // default (0) means no admin, so only the first player to join is chosen.
        if (AdminId != default) 
        {
            return;
        }
        AdminId = id;
    }

    private void OnPlayerDisconnected(ulong id)
    {
        if (_game.DedicatedServer.RoomIsPublic)
        {
            return;
        }
        if (AdminId == id) 
        { 
            Migrate();
        }
    }

    private void Migrate() 
    {
        Logger.Log($"{_logStart} [Migrate]");
        // The list is copied so the departing admin can be removed without touching the manager's
        // list. Random.Range with ints excludes the upper bound, so any index it returns is valid.
        var value = new List<ulong>(NetworkManager.Singleton.ConnectedClientsIds);
        value.Remove(AdminId);
        if (value.Count > 0) 
        { 
            AdminId = value[Random.Range(0, value.Count)];
        } else
        {
            AdminId = default;
        }
    }

    public void ChangeAdminRequest(ulong curAdminId, ulong newAdminId) 
    {
        // The request applies only when the caller names the current admin.
        if (AdminId != curAdminId)
        {
            Logger.LogError($"{_logStart} Couldn't update admin 'cause the requester is not current admin!");
            return;
        }
        AdminId = newAdminId;
    }
}
