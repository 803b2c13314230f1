/*
 * Server-side player spawning, plus client-side copies of match state, for the interactor. A
 * client requests a spawn, and the server checks the sender, instantiates the spectator or player
 * template, spawns it as that client's player object, updates its counters and raises its
 * connection events. The client RPCs copy each broadcast value (mode settings, points, winner,
 * team sizes, hold times, tags) into local fields before raising the matching event, so listeners
 * read the fields already updated.
 */
using Unity.Netcode;
using UnityEngine;

public partial class ClientServerInteractor
{
    /// <summary>
    /// RequireOwnership false lets any client call this, which is why the sender is checked below.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    public void RequestSpawnServerRpc(ulong clientId, PlayerPrefabType playerType, ServerRpcParams serverRpcParams = default)
    {
        var senderId = serverRpcParams.Receive.SenderClientId;
        // A client may only spawn itself; the server, as ServerClientId, may spawn any client.
        if (senderId != clientId && senderId != NetworkManager.ServerClientId)
            return;
        // A client that already has a player object is not spawned twice, so repeated requests are
        // ignored.
        if (NetworkManager.ConnectedClients.TryGetValue(clientId, out var client) && client.PlayerObject != null)
            return;

        var template = playerType == PlayerPrefabType.Spectator ? _spectatorTemplate : _playerTemplate;
        var playerObject = Instantiate(template).GetComponent<NetworkObject>();
        // Spawning as the player object ties it to clientId, which the check above sees on later
        // requests.
        playerObject.SpawnAsPlayerObject(clientId);

        // _connectedClients counts spectators too, while ConnectedPlayers counts only
        // non-spectators.
        _connectedClients++;
        if (playerType != PlayerPrefabType.Spectator)
        {
            ConnectedPlayers += 1;
            // Only non-spectators that carry a NetworkPlayer get the kick subscription.
            if (playerObject.TryGetComponent(out NetworkPlayer networkPlayer))
                networkPlayer.PlayerKicked += OnPlayerKicked;
        }

        Logger.Log($"{_logStart} Client {clientId} spawned as {playerType}");
        // Raised after the counters change; ClientConnected fires for every spawn, PlayerConnected
        // only for non-spectators.
        ClientConnected?.Invoke(clientId, playerType, _connectedClients, _connectedPlayers);
        if (playerType != PlayerPrefabType.Spectator)
            PlayerConnected?.Invoke(clientId);
    }

    [ClientRpc]
    void InitClientRpc(GameMode.Modes mode, ushort timeToHoldKOTH, ushort tagsToWinKC, ushort teamAPoints,
        ushort teamBPoints, ushort teamATags, ushort teamBTags, ushort round)
    {
        // Every copied field is set before Initialized and InitHappened, so handlers see the full
        // state.
        _mode = mode;
        _timeToHoldKOTH = timeToHoldKOTH;
        _tagsToWinKC = tagsToWinKC;
        _teamAPoints = teamAPoints;
        _teamBPoints = teamBPoints;
        _teamATags = teamATags;
        _teamBTags = teamBTags;
        _round = round;
        Initialized = true;
        InitHappened?.Invoke();
    }

    [ClientRpc]
    void OnWinningPointsChangedClientRpc(TeamName teamName, int winningPoints)
    {
        // Red writes team A's field; any other value, None included, writes team B's.
        if (teamName == TeamName.Red)
            _teamAPoints = winningPoints;
        else
            _teamBPoints = winningPoints;

        WinningPointsChanged?.Invoke(teamName, winningPoints);
    }

    [ClientRpc]
    void OnGameWinnerSetClientRpc(TeamName teamName)
    {
        _gameWinner = teamName;
        GameWinnerSet?.Invoke(teamName);
    }

    [ClientRpc]
    void OnTeamPlayersChangedClientRpc(TeamName team, int amount)
    {
        // As with points, a team other than Red writes team B's count.
        if (team == TeamName.Red)
            _teamAPlayers = amount;
        else
            _teamBPlayers = amount;

        TeamPlayersChanged?.Invoke(team, amount);
    }

    [ClientRpc]
    void OnTeamHoldTimeChangedClientRpc(TeamName teamName, float time)
    {
        // As with points, a team other than Red writes team B's hold time.
        if (teamName == TeamName.Red)
            _teamAHoldTime = time;
        else
            _teamBHoldTime = time;

        TeamHoldTimeChanged?.Invoke(teamName, time);
    }

    [ClientRpc]
    void OnTeamKilledClientRpc(TeamName team)
    {
        // A team kill keeps no state here; it only raises the event.
        TeamKilled?.Invoke(team);
    }

    [ClientRpc]
    void OnTeamTagsChangedClientRpc(TeamName teamName, int count)
    {
        // As with points, a team other than Red writes team B's tags.
        if (teamName == TeamName.Red)
            _teamATags = count;
        else
            _teamBTags = count;

        TeamTagsChanged?.Invoke(teamName, count);
    }

    [ClientRpc]
    void OpenTeamChangerClientRpc(TeamName teamName)
    {
        // Opening and closing the team changer keep no state here; they only raise events.
        TeamChangerOpenning?.Invoke(teamName);
    }

    [ClientRpc]
    void CloseTeamChangerClientRpc(TeamName teamName)
    {
        TeamChangerClosing?.Invoke(teamName);
    }
}
