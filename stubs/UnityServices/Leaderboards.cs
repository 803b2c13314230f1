// Stand-in for Unity Gaming Services leaderboards (Unity.Services.Leaderboards): tables sorted by score, best score kept (kept in stubs/Cloud).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Unity.Services.Authentication;
using Unity.Services.Core;
using Unity.Services.Leaderboards.Exceptions;
using Unity.Services.Leaderboards.Models;

namespace Unity.Services.Leaderboards.Models
{
    public class LeaderboardScoresPage
    {
        public int Offset { get; set; }
        public int Limit { get; set; }
        public int Total { get; set; }
        public List<LeaderboardEntry> Results { get; set; } = new List<LeaderboardEntry>();
    }

    public class LeaderboardVersions
    {
        public string LeaderboardId { get; set; }
        public DateTime NextReset { get; set; }
        public int TotalArchivedVersions { get; set; }
        public List<LeaderboardVersion> Results { get; set; } = new List<LeaderboardVersion>();
    }
}

namespace Unity.Services.Leaderboards.Exceptions
{
    public enum LeaderboardsExceptionReason
    {
        UnknownError,
        InvalidHttpRequest,
        TooManyRequests,
        RateLimited,
        Unauthorized
    }

    public class LeaderboardsException : Exception
    {
        public LeaderboardsExceptionReason Reason { get; }

        public LeaderboardsException(LeaderboardsExceptionReason reason, string message) : base(message)
        {
            Reason = reason;
        }
    }

    public class LeaderboardsValidationException : LeaderboardsException
    {
        public List<string> Details { get; } = new List<string>();

        public LeaderboardsValidationException(string message) : base(LeaderboardsExceptionReason.InvalidHttpRequest, message)
        {
            Details.Add(message);
        }
    }
}

namespace Unity.Services.Leaderboards
{
    public class AddPlayerScoreOptions
    {
        public object Metadata { get; set; }
    }

    public class GetScoresOptions
    {
        public int? Offset { get; set; }
        public int? Limit { get; set; }
    }

    public class GetVersionsOptions
    {
        public int? Limit { get; set; }
    }

    public class LeaderboardsService
    {
        private readonly Dictionary<string, List<LeaderboardEntry>> _boards = UgsStore.Boards;
        private readonly Dictionary<string, DateTime> _resets = UgsStore.Resets;

        // Archived versions, newest first: (leaderboard id, version, its scores).
        internal readonly List<(string Board, LeaderboardVersion Version, List<LeaderboardEntry> Scores)> Archived = UgsStore.Archived;

        public static LeaderboardsService Instance { get; internal set; } = new LeaderboardsService();

        // Host: the next `requests` score submissions (and REST requests) are refused as rate limited (HTTP 429), as the service does under load.
        public void RateLimit(int requests) => UgsStore.RateLimited = requests;

        internal bool TakeRateLimit() => UgsStore.RateLimited > 0 && UgsStore.RateLimited-- > 0;

        // Host: the leaderboard resets (as on its schedule): its scores become a new archived version and it starts empty.
        public string Archive(string leaderboardId)
        {
            var board = Board(leaderboardId);
            var version = new LeaderboardVersion { Id = $"{leaderboardId}_v{++UgsStore.Versions}", End = DateTime.UtcNow };
            Archived.Insert(0, (leaderboardId, version, board.Select(Copy).ToList()));
            board.Clear();
            return version.Id;
        }

        public Task<LeaderboardEntry> AddPlayerScoreAsync(string leaderboardId, double score, AddPlayerScoreOptions options = null)
        {
            var auth = AuthenticationService.Instance;
            if (!auth.IsSignedIn)
            {
                return Task.FromException<LeaderboardEntry>(new LeaderboardsException(LeaderboardsExceptionReason.Unauthorized, "Not signed in"));
            }

            if (TakeRateLimit())
            {
                return Task.FromException<LeaderboardEntry>(new LeaderboardsException(LeaderboardsExceptionReason.RateLimited, "Too many requests"));
            }

            if (string.IsNullOrEmpty(leaderboardId))
            {
                return Task.FromException<LeaderboardEntry>(new LeaderboardsValidationException("Leaderboard id is required"));
            }

            // An unknown leaderboard id is created on first use here, where the real service
            // answers that it is not found.
            var board = Board(leaderboardId);
            var entry = board.FirstOrDefault(e => e.PlayerId == auth.PlayerId);
            if (entry == null)
            {
                // The name comes from the text after the last dash of the player id, so
                // ugs-player-3 gives Player#3, while the real service assigns its own generated
                // names.
                entry = new LeaderboardEntry { PlayerId = auth.PlayerId, PlayerName = $"Player#{auth.PlayerId.Substring(auth.PlayerId.LastIndexOf('-') + 1)}", Score = double.MinValue };
                board.Add(entry);
            }

            // This always keeps the best score, with higher scores ranked first. The real
            // leaderboard follows the sort order and update strategy set in its configuration, so
            // a later lower score can replace a higher one there. Here, scores of 5 then 3 leave
            // 5.
            if (score > entry.Score)
            {
                entry.Score = score;
                entry.UpdatedTime = DateTime.UtcNow;
                entry.Metadata = options?.Metadata == null ? null : JsonConvert.SerializeObject(options.Metadata);
                var sorted = board.OrderByDescending(e => e.Score).ToList();
                board.Clear();
                board.AddRange(sorted);
                for (int i = 0; i < board.Count; i++)
                {
                    board[i].Rank = i;
                }
            }

            return Task.FromResult(Copy(entry));
        }

        public Task<LeaderboardScoresPage> GetScoresAsync(string leaderboardId, GetScoresOptions options = null)
        {
            // Reads need no sign-in and are never rate limited here, unlike the real service,
            // which requires a signed-in player.
            var board = Board(leaderboardId);
            int offset = options?.Offset ?? 0, limit = options?.Limit ?? 10;
            return Task.FromResult(new LeaderboardScoresPage
            {
                Offset = offset, Limit = limit, Total = board.Count, Results = board.Skip(offset).Take(limit).Select(Copy).ToList()
            });
        }

        // Host: the leaderboard's next scheduled reset (none unless set).
        public void ScheduleReset(string leaderboardId, DateTime nextReset) => _resets[leaderboardId] = nextReset;

        // The next reset as scheduled and the archived versions, newest first.
        public Task<LeaderboardVersions> GetVersionsAsync(string leaderboardId, GetVersionsOptions options = null)
        {
            var versions = Archived.Where(a => a.Board == leaderboardId).Select(a => a.Version).ToList();
            return Task.FromResult(new LeaderboardVersions { LeaderboardId = leaderboardId, NextReset = _resets.TryGetValue(leaderboardId, out var next) ? next : default,
                TotalArchivedVersions = versions.Count, Results = versions.Take(options?.Limit ?? int.MaxValue).ToList() });
        }

        internal List<LeaderboardEntry> Board(string id)
        {
            if (!_boards.TryGetValue(id, out var board))
            {
                _boards[id] = board = new List<LeaderboardEntry>();
            }

            return board;
        }

        private static LeaderboardEntry Copy(LeaderboardEntry e) => new LeaderboardEntry
        {
            PlayerId = e.PlayerId, PlayerName = e.PlayerName, Rank = e.Rank, Score = e.Score, UpdatedTime = e.UpdatedTime, Metadata = e.Metadata
        };
    }
}
