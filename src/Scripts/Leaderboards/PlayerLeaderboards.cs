/*
 * Submits player scores to Unity Gaming Services leaderboards from one persistent instance.
 * AddScore checks both logins and validates the score against the leaderboard's configured bounds.
 * It attaches the Xsolla user id as entry metadata, which LeaderboardRewardProvider later reads
 * back to pay rank rewards. Certain service failures schedule a fresh attempt after ten seconds.
 */
using System;
using Unity.Services.Leaderboards;
using Unity.Services.Leaderboards.Exceptions;
using UnityEngine;

public class PlayerLeaderboards : MonoBehaviour
{
    #region Fields

        [SerializeField]
        private LeaderboardsInfo _leaderboardsInfo;
        private const string _logStart = "[PlayerLeaderboards]";

    #endregion

    #region Properties ==========================================================================

        /// <summary>
        /// Set by the first instance to wake; later duplicates destroy their own game object.
        /// </summary>
        public static PlayerLeaderboards Instance { get; private set; }
        public static bool Exists => Instance != null;
        public LeaderboardsInfo Info => _leaderboardsInfo;

        #endregion

    #region Unity Events ========================================================================

        private void Awake()
        {
            // If the instance is null, then we instantiate it.
            if (Instance == null)
            {
                Instance = this;
                // Kept across scene loads so Instance stays valid after the first scene.
                DontDestroyOnLoad(gameObject);
            }
            else
            {
                // Since the instance is already assigned,
                // if this object doesn't match the current one, then it means there's already one alive.
                if (Instance != this)
                {
                    // Since we're not using this instance, destroy it.
                    Destroy(gameObject);
                }
            }
        }

        #endregion

    #region Methods =============================================================================

        /// <summary>
        /// Editor context-menu shortcut that submits a score of 1 to the Top_Kills leaderboard.
        /// </summary>
        [ContextMenu("TestAdd")]
        private void TestAdd()
        {
            AddScore("Top_Kills", 1);
        }

        /// <summary>
        /// Declared async void, so callers cannot await it and every exception is caught and logged
        /// inside; the three guards stop with the same message for Auth not ready, no Xsolla user
        /// id, or no UGS sign-in.
        /// </summary>
        public async void AddScore(string leaderboardId, int score)
        {
            if (!Auth.ExistsAndInitialized)
            {
                Logger.LogError($"{_logStart} Cannot add score, user is not logged in!");
                return;
            }

            if (string.IsNullOrEmpty(Auth.Instance.UserInfo.id))
            {
                Logger.LogError($"{_logStart} Cannot add score, user is not logged in!");
                return;
            }

            if (!UGSAuth.ExistsAndSignedIn)
            {
                Logger.LogError($"{_logStart} Cannot add score, user is not logged in!");
                return;
            }

            try
            {
                // The leaderboard must exist in the config, and the score must lie inside MinMax
                // with both ends included: for (0, 100), both 0 and 100 pass and 101 is rejected.
                Logger.Log($"{_logStart} [AddScore] {leaderboardId} - {score}");

                // Find leaderboard by given id
                if (_leaderboardsInfo.TryFindLeaderboard(leaderboardId, out var leaderboardInfo))
                {
                    // Score is not in bounds
                    if (score < leaderboardInfo.MinMax.x || score > leaderboardInfo.MinMax.y)
                    {
                        Logger.LogError($"{_logStart} Score is out of bounds!");
                        return;
                    }

                    // Stores the Xsolla id under XsollaId, the key that GiveRewards looks up when
                    // paying rewards.
                    var options = new AddPlayerScoreOptions
                    {
                        Metadata = new EntryMetadata(Auth.Instance.UserInfo.id),
                    };
                
                    // The reply is only logged.
                    var scoreResponse = await LeaderboardsService.Instance.AddPlayerScoreAsync(leaderboardId, score, options);

                    Logger.Log($"{_logStart} {Newtonsoft.Json.JsonConvert.SerializeObject(scoreResponse)}");
                }
                else
                {
                    Logger.LogError($"{_logStart} Couldn't find leaderboard {leaderboardId}");
                }
            }
            catch (LeaderboardsValidationException e)
            {
                // Caught before LeaderboardsException because it derives from it; each detail is
                // logged on its own line before the retry check.
                Logger.LogException(e, "AddScore");

                for (int i = 0; i < e.Details.Count; i++)
                {
                    Logger.LogError($"{_logStart} {e.Details[i]}");
                }
                
                HandleRateLimit(e);
            }
            catch (LeaderboardsException e)
            {
                Logger.LogException(e, "AddScore");

                HandleRateLimit(e);
            }
            catch (Exception e)
            {
                // Any other exception is logged with no retry.
                Logger.LogException(e, "AddScore");
            }
            
            // For unknown, invalid-HTTP, too-many-requests and rate-limited reasons, calls
            // AddScore again after ten seconds from the start, so login and bounds are rechecked;
            // no attempt counter exists, so each such failure schedules another attempt.
            void HandleRateLimit(LeaderboardsException ex)
            {                
                if (ex.Reason == LeaderboardsExceptionReason.UnknownError ||
                    ex.Reason == LeaderboardsExceptionReason.InvalidHttpRequest ||
                    ex.Reason == LeaderboardsExceptionReason.TooManyRequests ||
                    ex.Reason == LeaderboardsExceptionReason.RateLimited)
                {
                    Utils.WaitAndPerform(10, () => AddScore(leaderboardId, score), false);
                }
            }
        }
        #endregion

    #region Helpers ==============================================================================

        /// <summary>
        /// Serialized as the entry metadata; the field name XsollaId becomes the JSON key the
        /// reward side reads.
        /// </summary>
        [Serializable]
        public class EntryMetadata
        {
            public string XsollaId;

            public EntryMetadata(string xsollaId)
            {
                XsollaId = xsollaId;
            }
        }
        #endregion
}
