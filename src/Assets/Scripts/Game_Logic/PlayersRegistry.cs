/*
 * Holds the list of players shared by the whole process and raises Registered or Unregistered only
 * when that list actually changes.
 */
using System;
using System.Collections.Generic;

public static class PlayersRegistry
{
    private static readonly List<IPlayer> _players = new List<IPlayer>();

    public static event Action<IPlayer> Registered;
    public static event Action<IPlayer> Unregistered;

    public static IReadOnlyList<IPlayer> Players => _players;
    public static int Count => _players.Count;

    public static IPlayer GetPlayerAt(int index) => _players[index];

    public static void Register(IPlayer player)
    {
        // Duplicates are dropped, so Registered fires once per player.
        if (_players.Contains(player))
            return;
        _players.Add(player);
        Registered?.Invoke(player);
    }

    public static void Unregister(IPlayer player)
    {
        // Unregistering a player that was never registered changes nothing and raises nothing.
        if (_players.Remove(player))
            Unregistered?.Invoke(player);
    }
}
