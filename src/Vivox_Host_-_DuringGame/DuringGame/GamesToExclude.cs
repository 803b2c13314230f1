/*
 * Keeps a short, capacity-limited list of recently left game addresses, each with a countdown.
 * When a quit happens outside the network scene, OnQuitHappened adds the last game's address.
 * Update counts every entry down and drops the expired ones. Addresses joins the remaining entries
 * with semicolons for matchmaking filters. The list is shared between the add, expire and read
 * paths, and Awake must convert the time limit before any game is added.
 */
using MasterServerToolkit.MasterServer;
using MasterServerToolkit.Networking;
using System.Collections.Generic;
using UnityEngine;

public class GamesToExclude : MonoBehaviour
{
    [SerializeField, Scene] private string _networkScene;
    [SerializeField] private float _excludeAmount;
    [SerializeField, Tooltip("In minutes")] private float _excludeTimeLimit;
    private readonly List<Game> _games = new();

    private const string _logStart = "[GamesToExclude]";

    #region UNITY_FUNCS
    private void Awake()
    {
        // Converts minutes to seconds once, for example 2 becomes 120. Calling this again would
        // multiply it again.
        _excludeTimeLimit *= 60;
    }
    private void Update()
    {
        if (_games.Count == 0) return;
        for (int i = 0; i < _games.Count; i++)
        {
            var game = _games[i];
            // Game is a class, so this changes the list entry itself.
            game.TTL -= Time.deltaTime;
            if (game.TTL <= 0)
            {
                _games.RemoveAt(i);
                // Steps back after a removal so the entry that shifted into slot i isn't skipped.
                i--;
            }
        }
    }
    #endregion

    #region Constructors

    /// <summary>
    /// Address and remaining lifetime in seconds for one excluded game.
    /// </summary>
    public class Game
    {
        public string Address;
        public float TTL;
    }
    #endregion

    #region MY
    public void OnQuitHappened()
    {
        // A quit while the network scene is active is not recorded.
        if (Utils.SceneActive(_networkScene))
        {
            return;
        }
        Logger.Log($"{_logStart} Quit not in {_networkScene} detected! Adding last game to exclude list");

        var gameInfo = ClientMasterInteractor.Instance.GameInfo;
        if (gameInfo == null)
        {
            Logger.LogError($"{_logStart} Last game is null!", this);
            return;
        }

        // When the list is full, the oldest entry (index 0) makes room for the new one.
        if (_games.Count >= _excludeAmount)
        {
            _games.RemoveAt(0);
        }

        Game game = new()
        {
            Address = gameInfo.Address,
            TTL = _excludeTimeLimit,
        };
        _games.Add(game);

        Logger.Log($"{_logStart} game with address {gameInfo.Address} is added!");
    }
    public string Addresses()
    {
        string res = string.Empty;
        // With no excluded games, the result is an empty string.
        if (_games.Count == 0)
        {
            return res;
        }
        for (int i = 0; i < _games.Count; i++)
        {
            res += _games[i].Address + ";";
        }
        // Removes the trailing separator, so "a;b;" becomes "a;b".
        res = res.Remove(res.Length - 1, 1);
        Logger.Log($"{_logStart} Addresses for matchmaking filters: {res}");
        return res;
    }
    #endregion
}
