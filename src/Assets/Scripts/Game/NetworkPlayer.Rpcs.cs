/*
 * Netcode RPCs of the networked player. Clients ask the server to kick a player, press their
 * team's button, or report a finished teleport. The server tells a client to leave the mode, to
 * revive and teleport, or to take its mode info. The client RPCs that act on the player return
 * early unless this build is a client and this object is its local player.
 */
using Unity.Netcode;
using UnityEngine;

public partial class NetworkPlayer
{
    [ServerRpc]
    public void KickServerRpc(ulong clientId, KickSource kickSource)
    {
        IfModDo(() =>
        {
            // Finds the target's player object by client id; the dictionary indexer throws if that
            // id is not connected.
            NetworkManager.Singleton.ConnectedClients[clientId].PlayerObject.GetComponent<NetworkPlayer>().Kick(kickSource);
        });
    }

    [ClientRpc]
    void KickClientRpc(KickSource kickSource, ClientRpcParams clientRpcParams = default)
    {
        if (!Utils.IsClient || !IsLocalPlayer)
            return;

        ModeExit.ForceExit();
        PlayerNotifier.Instance.AddMessageNotification(Data.GetMsgForKick(kickSource));
    }

    [ServerRpc]
    void TeamButtonPressServerRpc(TeamName team)
    {
        // Red uses TeamA's start-area button; any other value, None included, uses TeamB's.
        var button = (team == TeamName.Red ? TeamsRegistry.TeamA : TeamsRegistry.TeamB).StartArea.TeamButton;
        if (!button.PressedThisRound)
            button.Play(Player, true);
    }

    [ClientRpc]
    void ReviveLocalAndTPClientRpc(Vector3 point, TPType tpType, ClientRpcParams clientRpcParams = default)
    {
        if (!Utils.IsClient || !IsLocalPlayer)
            return;

        Player.Revive(true, true);
        // The teleport type is handed to OnReviveAndTPFinished once the move completes.
        Player.MoveToPoint(point, transform.rotation, true, () => OnReviveAndTPFinished(tpType));
    }

    [ServerRpc]
    public void OnReviveAndTPFinishedServerRpc(TPType tpType)
    {
        ReviveAndTPHappened?.Invoke(this, tpType);
    }

    [ClientRpc]
    void UpdatePlayerModeInfoClientRpc(PlayerGameModeInfo info, ClientRpcParams clientRpcParams = default)
    {
        _playerModeInfo = info;
        // The flag is set after the copy arrives, marking the info as received.
        _playerModeInfo.Initialized = true;
    }
}
