// Stand-in for the Unity Gaming Services side, shared by every build of a run: the players that anonymous sign-in
// issues and the leaderboards. Unity.Services.Authentication and Unity.Services.Leaderboards (stubs/UnityServices) serve
// from here; each build keeps its own signed-in session.
using System;
using System.Collections.Generic;
using Unity.Services.Leaderboards.Models;

namespace Unity.Services.Leaderboards.Models
{
    public class LeaderboardEntry
    {
        public string PlayerId { get; set; }
        public string PlayerName { get; set; }
        public int Rank { get; set; }
        public double Score { get; set; }
        public DateTime UpdatedTime { get; set; }
        public string Metadata { get; set; }
    }

    public class LeaderboardVersion
    {
        public string Id { get; set; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
    }
}

namespace Unity.Services.Core
{
    public static class UgsStore
    {
        public static int Players;
        public static readonly Dictionary<string, List<LeaderboardEntry>> Boards = new Dictionary<string, List<LeaderboardEntry>>();
        public static readonly Dictionary<string, DateTime> Resets = new Dictionary<string, DateTime>();
        // Archived versions, newest first: (leaderboard id, version, its scores).
        public static readonly List<(string Board, LeaderboardVersion Version, List<LeaderboardEntry> Scores)> Archived =
            new List<(string Board, LeaderboardVersion Version, List<LeaderboardEntry> Scores)>();
        public static int RateLimited;
        public static int Versions;

        public static void Clear()
        {
            Players = RateLimited = Versions = 0;
            Boards.Clear();
            Resets.Clear();
            Archived.Clear();
        }
    }
}
