/*
 * Marks players as ready inside a server-side trigger area. While a player's root collider is
 * inside, the counter listens to that player's jump animation. The first jump adds the player to
 * the ready list, sets the network ready flag and raises ReadyPlayersCountChanged. Leaving the
 * area stops the listening, but a player already counted stays in the list, and client disconnects
 * remove matching players and raise the event again.
 */
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;

public class ReadyPlayersCounter : MonoBehaviour
{
    public event UnityAction ReadyPlayersCountChanged;

    private readonly List<Player> _readyPlayers = new();

    public int Count => _readyPlayers.Count;

    private void Start()
    {
        if (NetworkManager.Singleton != null)
        {
            NetworkManager.Singleton.OnClientDisconnectCallback += OnClientDisconnected;
        }
    }

    private void OnDestroy()
    {
        if (NetworkManager.Singleton != null)
        {
            NetworkManager.Singleton.OnClientDisconnectCallback -= OnClientDisconnected;
        }

        // Unsubscribing from every registered player covers anyone still inside the area when this
        // object is destroyed; removing a handler that was never added has no effect.
        if (Utils.IsNotServer)
        {
            return;
        }

        for (int i = 0; i < PlayersRegistry.Players.Count; i++)
        {
            ((Player)PlayersRegistry.Players[i]).PlayerAnimator.IsJumpingChanged -= OnPlayerIsJumpingChanged;
        }
    }

    private void OnTriggerEnter(Collider other)
    {
        if (Utils.IsNotServer)
        {
            return;
        }

        if (other.TryGetComponent(out RootCollider rootCollider))
        {
            // Player is already ready
            if (rootCollider.Player.Network.NetworkReadyToPlay.Value == true)
            {
                return;
            }

            // Removing the handler before adding it keeps a single subscription even when a player
            // enters several times, so each jump is handled once.
            rootCollider.Player.PlayerAnimator.IsJumpingChanged -= OnPlayerIsJumpingChanged;
            rootCollider.Player.PlayerAnimator.IsJumpingChanged += OnPlayerIsJumpingChanged;
        }
    }

    private void OnTriggerExit(Collider other)
    {
        if (Utils.IsNotServer)
        {
            return;
        }

        if (other.TryGetComponent(out RootCollider rootCollider))
        {
            rootCollider.Player.PlayerAnimator.IsJumpingChanged -= OnPlayerIsJumpingChanged;
        }
    }

    private void OnPlayerIsJumpingChanged(Player player, bool isJumping)
    {
        if (isJumping == false)
        {
            return;
        }

        // The Contains check stops a second jump from adding the same player twice.
        if (_readyPlayers.Contains(player))
        {
            return;
        }

        Logger.Log($"[{nameof(ReadyPlayersCounter)}] Player {player.OwnerClientId} jumped inside team change area! Adding to ready players list.");
        _readyPlayers.Add(player);
        player.Network.UpdateReadyToPlay(true);
        ReadyPlayersCountChanged?.Invoke();
    }

    private void OnClientDisconnected(ulong clientId)
    {
        if (Utils.IsNotServer)
        {
            return;
        }

        // This also removes entries whose Player was destroyed, and the event fires only when
        // something was removed.
        if (_readyPlayers.RemoveAll(p => p == null || p.OwnerClientId == clientId) > 0)
        {
            ReadyPlayersCountChanged?.Invoke();
        }
    }
}
