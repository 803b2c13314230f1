/*
 * Finds the local Player and whether the local participant is a player or a spectator. Offline, it
 * returns the first registered player. Online, it returns null on a non-client and otherwise takes
 * the Player component from the NetworkManager local client's player object. The type is worked
 * out once and cached for good, so reading it before the player object exists fixes it as
 * Spectator.
 */
using Unity.Netcode;
using UnityEngine;

public static class PlayerUtils
{
    private static Player _localPlayer;
    private static (bool, PlayerPrefabType) _localPlayerType;

    public static Player LocalPlayer => GetLocalPlayer();
    public static bool LocalPlayerExists => LocalPlayer != null;
    public static PlayerPrefabType LocalPlayerType => GetLocalPlayerType();

    private static Player GetLocalPlayer()
    {
        // The offline path keeps no cache and reads PlayersRegistry on every access.
        if (Utils.IsOffline)
        {
            if (PlayersRegistry.Players.Count > 0)
            {
                return (Player)PlayersRegistry.Players[0];
            }

            return null;
        }

        if (!Utils.IsClient)
        {
            return null;
        }

        // The cache is only filled on success, so a null result is looked up again on the next
        // access.
        if (_localPlayer != null)
        {
            return _localPlayer;
        }

        NetworkClient localClient = NetworkManager.Singleton.LocalClient;

        if (localClient != null && localClient.PlayerObject != null && localClient.PlayerObject.TryGetComponent(out Player player))
        {
            _localPlayer = player;

            return player;
        }

        return null;
    }

    private static PlayerPrefabType GetLocalPlayerType()
    {
        if (_localPlayerType.Item1)
        {
            return _localPlayerType.Item2;
        }

        PlayerPrefabType type;

        if (LocalPlayer == null)
        {
            type = PlayerPrefabType.Spectator;
        }
        else
        {
            type = PlayerPrefabType.Player;
        }

        // The flag is never cleared, so later changes to LocalPlayer do not change the cached
        // type.
        _localPlayerType = (true, type);

        return _localPlayerType.Item2;
    }
}
