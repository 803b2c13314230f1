/*
 * Tracks rating changes in ranked games. Once a ranked mode exists, each player added to either
 * team gets a PlayerRatingInfo that counts kills and deaths through network events, while the
 * player's stored "Rating" attribute loads from the Xsolla server in the background. At each round
 * end, players who left or never loaded are dropped, and each remaining player gets the
 * kill-minus-death count, scaled by KFactor, added to their rating and saved. When a winner is
 * set, each remaining player's total change since the start is sent through SaveLastMatchInfo.
 */
using System.Collections.Generic;
using UnityEngine;

public class Rating : MonoBehaviour
{
    [SerializeField] private Game _game;
    [SerializeField] private RatingInfo _info;

    private const string _logStart = "[[[Rating]]]";
    private readonly List<PlayerRatingInfo> _players = new();
    private GameMode _mode;

    /// <summary>
    /// Holds per-player state: the kill and death tally for the current round, the rating loaded at
    /// the start, and the running rating.
    /// </summary>
    [System.Serializable]
    public class PlayerRatingInfo
    {
        public Player Player;
        public string XsollaId;
        /// <summary>
        /// x counts kills and y counts deaths, and both are reset after every round update.
        /// </summary>
        public Vector2Int KDDiff;
        public RatingInfo Info;

        public float StartRating;
        public float Rating;

        /// <summary>
        /// Becomes true only when the load callback returns a value or reports no value; players
        /// still false at round end are removed.
        /// </summary>
        public bool Initialized;


        /// <summary>
        /// Because the constructor subscribes, each instance must be disposed to stop counting, and
        /// Dispose can unsubscribe only while Player is still non-null.
        /// </summary>
        public PlayerRatingInfo(Player player, string xsollaId, float startRating, RatingInfo info, bool initialized)
        {
            Player = player;
            XsollaId = xsollaId;
            StartRating = startRating;
            Rating = startRating;
            Info = info;
            Initialized = initialized;

            Player.Network.Killed += OnKilled;
            Player.Network.KilledSomebody += OnKilledSomebody;
        }

        public void Dispose()
        {
            if (Player != null)
            {
                Player.Network.Killed -= OnKilled;
                Player.Network.KilledSomebody -= OnKilledSomebody;
            }

            Initialized = false;
        }

        public void ResetKDDiff()
        {
            KDDiff = Vector2Int.zero;
        }

        private void OnKilled(NetworkPlayer nPlayer)
        {
            KDDiff.y++;
        }

        private void OnKilledSomebody(NetworkPlayer nPlayer)
        {
            KDDiff.x++;
        }

        public void UpdateRating()
        {
            Logger.Log($"{_logStart} Player {Player.OwnerClientId} Start rating: {StartRating}");
            Logger.Log($"{_logStart} Player {Player.OwnerClientId} KD: {KDDiff}");
            // Example: 3 kills and 1 death with a KFactor of 10 give a diff of 20, so a rating of
            // 1000 becomes 1020 before it is clamped to RatingInfo's range.
            float diff = (KDDiff.x - KDDiff.y) * Info.KFactor;
            float ratingUpd = Rating + diff;            
            ratingUpd = Info.Clamp(ratingUpd);
            Logger.Log($"{_logStart} Player {Player.OwnerClientId} Rating: {Rating}; Updated rating: {ratingUpd}");

            // Nothing is saved for a player without an Xsolla id, or when clamping leaves the
            // rating unchanged, such as a player already at the maximum with a positive diff.
            if (string.IsNullOrEmpty(XsollaId) || Rating == ratingUpd)
            {                
                return;
            }

            Logger.Log($"{_logStart} Player {Player.OwnerClientId} Saving!");
            Rating = ratingUpd;
            XsollaServer.SaveUserAttribute(XsollaId, "Rating", Rating.ToString());
        }
    }

    private void Awake()
    {
        // Subscribing in Awake and unsubscribing in OnDestroy ties tracking to this component's
        // lifetime.
        _game.GameModeCreated += OnGameModeCreated;
    }

    private void OnDestroy()
    {
        _game.GameModeCreated -= OnGameModeCreated;
    }

    private void OnGameModeCreated()
    {
        // Unranked modes never get these subscriptions, so no players are tracked in them.
        if (_game.GameMode.ModeInfo.Ranked == false)
        {
            return;
        }

        _mode = _game.GameMode;
        _mode.TeamsCreated += OnTeamsCreated;
        _mode.GameWinnerSet += OnGameWinnerSet;
    }

    private void OnTeamsCreated()
    {
        _mode.TeamA.TeamPlayerAdded += OnPlayerAdded;
        _mode.TeamB.TeamPlayerAdded += OnPlayerAdded;
    }

    private void OnPlayerAdded(Team team, Player player)
    {
        // Players who are not logged in are not tracked and get no rating change.
        if (player.Network.LoggedIn == false)
        {
            Logger.LogError($"{_logStart} Player {player.Nickname} is not logged in!");
            return;
        }

        // Check if we don't have such player in our list
        for (int i = 0; i < _players.Count; i++)
        {
            if (_players[i].Player == player)
            {
                return;
            }
        }

        // Each player starts at the minimum rating and stays uninitialized until the server
        // answers; if a round ends first, the player is dropped.
        PlayerRatingInfo curInfo = new PlayerRatingInfo(player, 
                                                        player.Network.XsollaID,
                                                        _info.Min,
                                                        _info,
                                                        false);
        _players.Add(curInfo);

        // The three callbacks handle a value found, no value stored, and a failed load. The null
        // checks skip the work when the player object is already gone, using Unity's overloaded
        // null comparison.
        XsollaServer.GetUserAttribute(curInfo.XsollaId, 
                                      "Rating", 
                                      false, 
                                      (rating) => 
                                      {
                                          if (player == null)
                                          {
                                              return;
                                          }
                                          Logger.Log($"{_logStart} Player {player.Nickname} Rating is {rating}");
                                          // The stored string is parsed with the current culture
                                          // and then clamped. It becomes both the start and the
                                          // running rating, so the match difference is counted
                                          // from it.
                                          curInfo.StartRating = float.Parse(rating);
                                          curInfo.StartRating = _info.Clamp(curInfo.StartRating);
                                          curInfo.Rating = curInfo.StartRating;                                      
                                          curInfo.Initialized = true;
                                      }, 
                                      () => 
                                      {
                                          if (player == null)
                                          {
                                              return;
                                          }
                                          Logger.Log($"{_logStart} Player {player.Nickname} Rating is undefined. Min rating will be used");                                          
                                          // The player keeps the minimum rating set at
                                          // construction as the start rating.
                                          curInfo.Initialized = true;
                                      },
                                      () => 
                                      {
                                          if (player == null)
                                          {
                                              return;
                                          }
                                          Logger.Log($"{_logStart} Player {player.Nickname} Rating wasn't loaded. Excluding from calculation");
                                          // Dispose leaves Initialized false, so the next cleanup
                                          // removes this player.
                                          curInfo.Dispose();
                                      });
    }

    // Unity event
    public void OnRoundEnded()
    {
        if (_game.GameMode.ModeInfo.Ranked == false)
        {
            return;
        }

        // Cleanup runs first so that UpdateRating never reaches a destroyed player.
        RemoveLeftAndBadPlayers();

        for (int i = 0; i < _players.Count; i++)
        {
            _players[i].UpdateRating();
            // Resetting after each update makes every round count only its own kills and deaths.
            _players[i].ResetKDDiff();
        }
    }

    private void OnGameWinnerSet(TeamName team)
    {
        RemoveLeftAndBadPlayers();

        for (int i = 0; i < _players.Count; i++)
        {
            // This is the total change across all rounds of the match, because StartRating stays
            // fixed after loading.
            float diff = _players[i].Rating - _players[i].StartRating;
            _players[i].Player.Network.SaveLastMatchInfo(diff);
        }
    }

    private void RemoveLeftAndBadPlayers()
    {
        for (int i = 0; i < _players.Count; i++)
        {
            if (_players[i].Player == null)
            {
                Logger.Log($"{_logStart} Player {_players[i].XsollaId} left! Skipping");
                _players[i].Dispose();
                _players.RemoveUnorderedAt(i);
                // After a removal, another element or none sits at index i, so i-- makes the loop
                // check that index again.
                i--;
                continue;
            }

            if (_players[i].Initialized == false)
            {
                Logger.Log($"{_logStart} Player {_players[i].Player.OwnerClientId} Wasn't initialized! Skipping");
                _players[i].Dispose();
                _players.RemoveUnorderedAt(i);
                i--;
                continue;
            }
        }
    }
}
