/*
 * Shows one server entry in the browser list, and when its button calls Join, hands that entry's
 * game packet back to the callback given in Init.
 */
using MasterServerToolkit.MasterServer;
using System;
using TMPro;
using UnityEngine;

public class ServerView : MonoBehaviour
{
    [SerializeField]
    private TMP_Text _mode;
    [SerializeField]
    private TMP_Text _name;
    [SerializeField]
    private TMP_Text _players;

    private GameInfoPacket _game;
    private Action<GameInfoPacket> _joinAction;

    public void Init(GameInfoPacket game, string modeName, Action<GameInfoPacket> joinAction)
    {
        _game = game;
        _joinAction = joinAction;

        _name.text = _game.Name;
        _mode.text = modeName;
        // Shows occupancy as online/max, e.g. 3 of 10 players gives 3/10.
        _players.text = $"{_game.OnlinePlayers}/{_game.MaxPlayers}";
    }

    public void Join()
    {
        _joinAction?.Invoke(_game);
    }
}
