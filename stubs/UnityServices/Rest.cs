// Stand-in for the Unity Gaming Services REST hosts (services.api.unity.com, leaderboards.services.api.unity.com), answered in-process
// through UnityWebRequest.Hosts: the service-account token exchange (a token for any key) and the leaderboards of LeaderboardsService.Instance.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Unity.Services.Leaderboards;
using Unity.Services.Leaderboards.Models;
using UnityEngine.Networking;

namespace Unity.Services.Core
{
    internal static class UgsRest
    {
        [ModuleInitializer]
        internal static void Register()
        {
            UnityWebRequest.Hosts["services.api.unity.com"] = Handle;
            UnityWebRequest.Hosts["leaderboards.services.api.unity.com"] = Handle;
        }

        private static (int, string) Handle(UnityWebRequest request)
        {
            var uri = new Uri(request.url);
            var path = uri.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
            var query = uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split('='))
                .ToDictionary(p => UnityWebRequest.UnEscapeURL(p[0]), p => p.Length > 1 ? UnityWebRequest.UnEscapeURL(p[1]) : "", StringComparer.OrdinalIgnoreCase);
            string method = request.method.ToUpperInvariant();
            // Any non-empty Authorization header passes, while the real hosts validate the
            // credentials or token it carries.
            if (string.IsNullOrEmpty(request.GetRequestHeader("Authorization"))) return Error(401, "Unauthorized", 0);
            if (method == "POST" && uri.AbsolutePath == "/auth/v1/token-exchange")
                return (200, Json(new { accessToken = $"ugs-service-token-{Guid.NewGuid():N}" }));

            // Only the segments after "leaderboards" are matched, so the project and environment
            // segments of the real path are not checked.
            int i = Array.IndexOf(path, "leaderboards", 1);
            if (i < 0 || i + 1 >= path.Length) return Error(404, "Not Found", 0);
            var service = LeaderboardsService.Instance;
            if (service.TakeRateLimit()) return Error(429, "Too Many Requests", 50);

            string id = path[i + 1];
            var rest = path.Skip(i + 2).ToArray();
            int offset = query.TryGetValue("offset", out var o) ? int.Parse(o) : 0, limit = query.TryGetValue("limit", out var l) ? int.Parse(l) : 10;
            bool metadata = query.TryGetValue("includeMetadata", out var m) && bool.TryParse(m, out var b) && b;
            // An unknown id gives an empty page here, because Board creates the leaderboard, where
            // the real service answers 404.
            if (method == "GET" && rest.Length == 1 && rest[0] == "scores")
                return (200, Page(null, service.Board(id), offset, limit, metadata));
            if (method == "GET" && rest.Length == 1 && rest[0] == "versions")
            {
                var versions = service.GetVersionsAsync(id).Result;
                return (200, Json(new { leaderboardId = id, nextReset = versions.NextReset == default ? (DateTime?)null : versions.NextReset,
                    totalArchivedVersions = versions.TotalArchivedVersions, results = versions.Results.Select(Version) }));
            }

            int archived = rest.Length >= 2 && rest[0] == "versions" ? service.Archived.FindIndex(a => a.Board == id && a.Version.Id == rest[1]) : -1;
            if (archived < 0) return Error(404, "Not Found", 0);
            if (method == "GET" && rest.Length == 3 && rest[2] == "scores")
                return (200, Page(Version(service.Archived[archived].Version), service.Archived[archived].Scores, offset, limit, metadata));
            if (method == "DELETE" && rest.Length == 2)
            {
                service.Archived.RemoveAt(archived);
                return (204, "");
            }

            return Error(404, "Not Found", 0);
        }

        private static object Version(LeaderboardVersion v) => new { id = v.Id, start = v.Start, end = v.End };

        private static string Page(object version, List<LeaderboardEntry> scores, int offset, int limit, bool metadata) => Json(new
        {
            version, offset, limit, total = scores.Count,
            results = scores.Skip(offset).Take(limit).Select(e => new
            {
                playerId = e.PlayerId, playerName = e.PlayerName, rank = e.Rank, score = e.Score, updatedTime = e.UpdatedTime,
                metadata = metadata && e.Metadata != null ? JToken.Parse(e.Metadata) : null
            })
        });

        private static (int, string) Error(int status, string title, int code) =>
            (status, Json(new { type = "problems/basic", title, status, code, detail = title, requestId = Guid.NewGuid().ToString() }));

        private static string Json(object value) => JsonConvert.SerializeObject(value, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
    }
}
