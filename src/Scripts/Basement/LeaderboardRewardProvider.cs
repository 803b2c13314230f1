/*
 * Pays out rewards for finished leaderboard seasons after UGSAuthMaster raises its login event. A
 * coroutine walks the configured leaderboards and asks the versions endpoint of each one for its
 * archived versions. It then compares the newest archived version id with the id saved in
 * PlayerPrefs under that leaderboard id. When they differ, one page of that version's scores is
 * fetched with metadata, and each entry whose rank maps to a reward id gets one unit added on the
 * Xsolla server under the Xsolla id from its metadata; the version id is then saved. Archived
 * versions beyond the hundredth in the returned list are deleted one at a time, with pauses
 * between requests.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Unity.Services.Leaderboards.Models;
using UnityEngine;
using UnityEngine.Scripting;
using Xsolla.Core;

public class LeaderboardRewardProvider : MonoBehaviour
{
    #region Fields

        /// <summary>
        /// Configured leaderboards: their ids decide which leaderboards are checked, and each entry
        /// maps ranks to reward ids for GiveRewards.
        /// </summary>
        [SerializeField]
        private LeaderboardsInfo _leaderboards = null;
        /// <summary>
        /// Supplies the login event, the project and environment ids, the access token used by the
        /// read requests and the credentials used by the delete request.
        /// </summary>
        [SerializeField]
        private UGSAuthMaster _ugsAuth = null;
        private const string _logStart = "[LeaderboardRewardProvider]";
        /// <summary>
        /// Number of archived versions kept per leaderboard; entries at index 100 and beyond in the
        /// versions reply get deleted.
        /// </summary>
        private const int _archivedVersionsLimit = 100;

    #endregion

    #region Unity Events ========================================================================

        private void Awake()
        {
            // The check waits for the login event because every request below needs the project id
            // and access token from the auth object.
            _ugsAuth.LoginHappened += OnLoginHappened;
        }

        #endregion

    #region Event Listeners =====================================================================

        private void OnLoginHappened()
        {
            // Unsubscribing first means the check runs once per object lifetime, even if the login
            // event fires again.
            _ugsAuth.LoginHappened -= OnLoginHappened;
            StartCoroutine(CheckAllLeaderboardsForRewards());
        }

        #endregion

    #region Methods =============================================================================

        /// <summary>
        /// Requests versions for each configured leaderboard in list order, pausing five seconds
        /// after each request is sent; replies come back through callbacks, not through this loop.
        /// </summary>
        private IEnumerator CheckAllLeaderboardsForRewards()
        {
            for (int i = 0; i < _leaderboards.All.Count; i++)
            {
                // Declared inside the loop so each error lambda captures its own iteration's id.
                string leaderboardId = _leaderboards.All[i].Id;
                GetLeaderboardVersions(leaderboardId, OnGetVersionsSuccess, (error) =>
                {
                    OnGetVersionsError(leaderboardId, error);
                });
                
                yield return Utils.WaitForSeconds(5f);
            }
        }

        /// <summary>
        /// Logs the failure; only a too-many-requests error retries the versions request, once,
        /// after ten seconds, and a failed retry is only logged.
        /// </summary>
        private void OnGetVersionsError(string leaderboardId, UWRResponse error)
        {
            Logger.LogError($"{_logStart} {error}");

            // Too many requests
            if (error.ErrorType == UWRErrorType.TooManyRequests)
            {
                Utils.WaitAndPerform(10f, () =>
                {
                    // Trying again
                    GetLeaderboardVersions(leaderboardId, OnGetVersionsSuccess, (retryError) =>
                    {
                        Logger.LogError($"{_logStart} {retryError}");
                    });
                }, false);
            }
        }

        /// <summary>
        /// Builds the versions URL from the project and leaderboard ids and sends an authenticated
        /// GET; the parsed body goes to onSuccess, the error to onError, and a null callback is
        /// skipped.
        /// </summary>
        private void GetLeaderboardVersions(string id, Action<LeaderboardVersions> onSuccess, Action<UWRResponse> onError)
        {
            string url = $"https://leaderboards.services.api.unity.com/v1/projects/{_ugsAuth.ProjectId}/leaderboards/{id}/versions";
            var headers = new List<WebRequestHeader>
            {
                WebRequestHeader.JsonContentTypeHeader(),
                WebRequestHeader.AuthHeader(_ugsAuth.AccessToken),
            };
            
            UnityWebRequester.GetRequest<LeaderboardVersions>(url, headers, (response) =>
            {
                onSuccess?.Invoke(response.Data);
            },
            (error) =>
            {
                onError?.Invoke(error);
            });   
        }

        /// <summary>
        /// Runs two independent steps on one versions reply: rewarding the newest archived version
        /// if needed, then deleting versions past the limit, so deletion can start while the score
        /// request is still pending.
        /// </summary>
        private void OnGetVersionsSuccess(LeaderboardVersions versions)
        {
            Logger.Log($"{_logStart} [{versions.LeaderboardId}] {JsonConvert.SerializeObject(versions)}");
            
            // Do we have any archived versions?
            if (versions.TotalArchivedVersions == 0) return;
            // Getting last archived version, that we have distrubuted rewards for
            string prefsArchivedVersionId = string.Empty;
            // The PlayerPrefs key is the leaderboard id itself, and its value is the last archived
            // version id rewarded on this device.
            if (PlayerPrefs.HasKey(versions.LeaderboardId))
            {
                prefsArchivedVersionId = PlayerPrefs.GetString(versions.LeaderboardId);
            }
            // Results[0] is taken as the newest archived version; the non-zero
            // TotalArchivedVersions check above is what allows indexing it.
            Logger.Log($"{_logStart} [{versions.LeaderboardId}] Prefs id {prefsArchivedVersionId}; Recent archive id: {versions.Results[0].Id}");
            // Do we need to give rewards?
            if (prefsArchivedVersionId != versions.Results[0].Id)
            {
                // Scores are requested for exactly that version id, and the callback passes the
                // leaderboard id from the reply so the matching config and PlayerPrefs key are
                // used.
                Logger.Log($"{_logStart} [{versions.LeaderboardId}] Need to give rewards!");
                // Requesting all entries from version score
                GetVersionScores(versions.LeaderboardId, versions.Results[0].Id, 
                    scores => GiveRewards(versions.LeaderboardId, scores),
                    error =>
                    {
                        Logger.LogError($"{_logStart} [{versions.LeaderboardId}] {error}");

                        // Too many requests
                        if (error.ErrorType == UWRErrorType.TooManyRequests)
                        {
                            // Same single-retry rule as for versions: only a too-many-requests
                            // error retries, once, after ten seconds.
                            Utils.WaitAndPerform(10f, () =>
                            {
                                // Trying again
                                GetVersionScores(versions.LeaderboardId, versions.Results[0].Id, 
                                    scores => GiveRewards(versions.LeaderboardId, scores),
                                    error =>
                                    {
                                        Logger.LogError($"{_logStart} [{versions.LeaderboardId}] {error}");
                                    }
                                );
                            }, false);
                        }
                    }
                );
            }

            // Example: if the reply lists 103 versions, the routine deletes indices 100, 101 and
            // 102 and keeps the first 100.
            if (versions.TotalArchivedVersions > _archivedVersionsLimit)
            {
                Logger.Log($"{_logStart} [{versions.LeaderboardId}] Archived versions amount is over the limit! Deleting old versions");
                StartCoroutine(DeleteOldVersionsRoutine(versions));
            }
        }

        /// <summary>
        /// Records the version as rewarded before looking at the entries, so a version with no
        /// entries is also marked done and is not requested again.
        /// </summary>
        private void GiveRewards(string leaderboardId, LeaderboardVersionScoresPage scores)
        {
            Logger.Log($"{_logStart} [{leaderboardId}] [GiveRewards] Got {scores.Total} entries in total");
            Logger.Log($"{_logStart} {JsonConvert.SerializeObject(scores)}");
            // Overwrites the previous id for this leaderboard; OnGetVersionsSuccess compares
            // against this value.
            PlayerPrefs.SetString(leaderboardId, scores.Version.Id);

            if (scores.Total == 0) return;

            for (int i = 0; i < scores.Results.Count; i++)
            {
                var entry = scores.Results[i];
                // Metadata arrives as an untyped object, so it is round-tripped through JSON to
                // read it as string pairs; PlayerLeaderboards writes it with a single XsollaId
                // field.
                var json = JsonConvert.SerializeObject(entry.Metadata);
                var data = JsonConvert.DeserializeObject<Dictionary<string, string>>(json);
                _leaderboards.TryFindLeaderboard(leaderboardId, out var leaderboard);
                // Does entry rank match the reward rank?
                if (leaderboard.TryGetRewardIdForRank(entry.Rank, out var rewardId))
                {
                    // One unit of the reward id goes to the user whose Xsolla id was stored with
                    // the score.
                    XsollaServer.AddToAttribute(data["XsollaId"], rewardId, 1);
                }
            }
        }

        /// <summary>
        /// Same request shape as GetVersionScores, but it reads the live scores instead of an
        /// archived version and parses them into LeaderboardScoresPage.
        /// </summary>
        private void GetScores(string leaderboardId, Action<LeaderboardScoresPage> onSuccess, Action<UWRResponse> onError)
        {
            int limit = 3;
            string url = $"https://leaderboards.services.api.unity.com/v1/projects/{_ugsAuth.ProjectId}/leaderboards/{leaderboardId}/scores";
            var headers = new List<WebRequestHeader>
            {
                WebRequestHeader.JsonContentTypeHeader(),
                WebRequestHeader.AuthHeader(_ugsAuth.AccessToken),
            };
            var queryParams = new List<string>();
            queryParams = UnityWebRequester.AddParamsToQueryParams(queryParams, "limit", limit.ToString()); ;
            queryParams = UnityWebRequester.AddParamsToQueryParams(queryParams, "includeMetadata", true.ToString());
            if (queryParams.Count > 0)
            {
                url = $"{url}?{String.Join("&", queryParams)}";
            }
            UnityWebRequester.GetRequest<LeaderboardScoresPage>(url, headers, (response) =>
            {
                onSuccess?.Invoke(response.Data);
            },
            (error) =>
            {
                onError?.Invoke(error);
            }); 
        }

        /// <summary>
        /// Fetches one page of scores from a given archived version and hands the parsed page or
        /// the error to the callbacks.
        /// </summary>
        private void GetVersionScores(string leaderboardId, string versionId, Action<LeaderboardVersionScoresPage> onSuccess, Action<UWRResponse> onError)
        {
            // The request asks for three entries with their metadata, and GiveRewards sees only
            // the entries in this single page.
            int limit = 3;
            string url = $"https://leaderboards.services.api.unity.com/v1/projects/{_ugsAuth.ProjectId}/leaderboards/{leaderboardId}/versions/{versionId}/scores";
            var headers = new List<WebRequestHeader>
            {
                WebRequestHeader.JsonContentTypeHeader(),
                WebRequestHeader.AuthHeader(_ugsAuth.AccessToken),
            };
            var queryParams = new List<string>();
            queryParams = UnityWebRequester.AddParamsToQueryParams(queryParams, "limit", limit.ToString()); ;
            queryParams = UnityWebRequester.AddParamsToQueryParams(queryParams, "includeMetadata", true.ToString());
            if (queryParams.Count > 0)
            {
                url = $"{url}?{String.Join("&", queryParams)}";
            }
            UnityWebRequester.GetRequest<LeaderboardVersionScoresPage>(url, headers, (response) =>
            {
                onSuccess?.Invoke(response.Data);
            },
            (error) =>
            {
                onError?.Invoke(error);
            }); 
        }

        /// <summary>
        /// Deletes from index 100 to the end of the returned list, waiting ten seconds between
        /// deletions but not after the last; each request is sent without waiting for its reply.
        /// </summary>
        private IEnumerator DeleteOldVersionsRoutine(LeaderboardVersions versions)
        {
            // Limit = 100, Array starts from index 0
            for (int i = _archivedVersionsLimit; i < versions.Results.Count; i++)
            {
                DeleteArchivedVersionRequest(versions.LeaderboardId, versions.Results[i].Id);
                if (i < versions.Results.Count - 1)
                    yield return Utils.WaitForSeconds(10f);
            }
        }

        /// <summary>
        /// Deletes one archived version through the path that includes the environment id, using
        /// basic credentials instead of the player's access token; the outcome is only logged.
        /// </summary>
        private void DeleteArchivedVersionRequest(string leaderboardId, string versionId)
        {
            Logger.Log($"{_logStart} [DeleteArchivedVersionRequest] {leaderboardId} - {versionId}");
            
            string url = $"https://services.api.unity.com/leaderboards/v1/projects/{_ugsAuth.ProjectId}/environments/{_ugsAuth.EnvironmentId}/leaderboards/{leaderboardId}/versions/{versionId}";
            var headers = new List<WebRequestHeader>
            {
                WebRequestHeader.BasicAuthHeader(_ugsAuth.Credentials),
            };
            
            UnityWebRequester.DeleteRequest(url, headers, OnFinish, OnFinish);

            // Serves as both the success and the error callback; IsSuccessful picks the log level.
            void OnFinish(UWRResponse response)
            {
                if (response.IsSuccessful)
                {
                    Logger.Log($"{_logStart} [DeleteArchivedVersionRequest] {response}");
                }
                else
                {
                    Logger.LogError($"{_logStart} [DeleteArchivedVersionRequest] {response}");
                }
            }
        }

        #endregion
    
    #region Helper Dtos =========================================================================

        /// <summary>
        /// Page of live scores; getter-only properties are filled through the constructor, whose
        /// parameter names match the JSON member names, and Preserve keeps these members from
        /// Unity's code stripping.
        /// </summary>
        [Preserve]
        [DataContract(Name = "LeaderboardScoresPage")]
        private class LeaderboardScoresPage
        {
            [Preserve]
            [DataMember(Name = "offset", EmitDefaultValue = false)]
            public int Offset { get; }
            [Preserve]
            [DataMember(Name = "limit", EmitDefaultValue = false)]
            public int Limit { get; }
            [Preserve]
            [DataMember(Name = "total", EmitDefaultValue = false)]
            public int Total { get; }
            [Preserve]
            [DataMember(Name = "results", EmitDefaultValue = false)]
            public List<LeaderboardEntry> Results { get; }

            [Preserve]
            public LeaderboardScoresPage(
                int offset = default,
                int limit = default, 
                int total = default, 
                List<LeaderboardEntry> results = default)
            {
                Offset = offset;
                Limit = limit;
                Total = total;
                Results = results;
            }
        }

        /// <summary>
        /// Same as LeaderboardScoresPage plus the version the scores belong to; GiveRewards saves
        /// Version.Id as the rewarded version.
        /// </summary>
        [Preserve]
        [DataContract(Name = "LeaderboardVersionScoresPage")]
        private class LeaderboardVersionScoresPage
        {
            [Preserve]
            [DataMember(Name = "version", EmitDefaultValue = false)]
            public LeaderboardVersion Version { get; }
            [Preserve]
            [DataMember(Name = "offset", EmitDefaultValue = false)]
            public int Offset { get; }
            [Preserve]
            [DataMember(Name = "limit", EmitDefaultValue = false)]
            public int Limit { get; }
            [Preserve]
            [DataMember(Name = "total", EmitDefaultValue = false)]
            public int Total { get; }
            [Preserve]
            [DataMember(Name = "results", EmitDefaultValue = false)]
            public List<LeaderboardEntry> Results { get; }

            [Preserve]
            public LeaderboardVersionScoresPage(
                LeaderboardVersion version = default,
                int offset = default,
                int limit = default, 
                int total = default, 
                List<LeaderboardEntry> results = default)
            {
                Version = version;
                Offset = offset;
                Limit = limit;
                Total = total;
                Results = results;
            }
        }

        /// <summary>
        /// One ranked score; Metadata is kept untyped because its shape is set by the submitter,
        /// and GiveRewards reads it as string pairs.
        /// </summary>
        [Preserve]
        [DataContract(Name = "LeaderboardEntry")]
        private class LeaderboardEntry
        {
            [Preserve]
            [DataMember(Name = "playerId", IsRequired = true, EmitDefaultValue = true)]
            public string PlayerId { get; }
            [Preserve]
            [DataMember(Name = "playerName", IsRequired = true, EmitDefaultValue = true)]
            public string PlayerName { get; }
            [Preserve]
            [DataMember(Name = "rank", IsRequired = true, EmitDefaultValue = true)]
            public int Rank { get; }
            [Preserve]
            [DataMember(Name = "score", IsRequired = true, EmitDefaultValue = true)]
            public double Score { get; }
            [Preserve]
            [DataMember(Name = "tier", EmitDefaultValue = false)]
            public string Tier { get; }
            [Preserve]
            [DataMember(Name = "updatedTime", EmitDefaultValue = false)]
            public DateTime UpdatedTime { get; }
            [Preserve]
            [DataMember(Name = "metadata", EmitDefaultValue = false)]
            public object Metadata { get; }

            /// <summary>
            /// Player id, name, rank and score take no defaults, matching their data members marked
            /// as required.
            /// </summary>
            [Preserve]
            public LeaderboardEntry(
                string playerId, 
                string playerName,
                int rank, 
                double score, 
                string tier = default,
                DateTime updatedTime = default,
                object metadata = default)
            {
                PlayerId = playerId;
                PlayerName = playerName;
                Rank = rank;
                Score = score;
                Tier = tier;
                UpdatedTime = updatedTime;
                Metadata = metadata;
            }
        }

        /// <summary>
        /// Id and time window of one leaderboard version; this class reads only Id.
        /// </summary>
        [Preserve]
        [DataContract(Name = "LeaderboardVersion")]
        private class LeaderboardVersion
        {
            [Preserve]
            [DataMember(Name = "id", EmitDefaultValue = false)]
            public string Id { get; }
            [Preserve]
            [DataMember(Name = "start", EmitDefaultValue = false)]
            public DateTime Start { get; }
            [Preserve]
            [DataMember(Name = "end", EmitDefaultValue = false)]
            public DateTime End { get; }

            [Preserve]
            public LeaderboardVersion(
                string id = default, 
                DateTime start = default,
                DateTime end = default)
            {
                Id = id;
                Start = start;
                End = end;
            }
        }

        #endregion
}
