/*
 * Serializable settings for one leaderboard; TryGetRewardIdForRank maps a zero-based rank to a
 * reward id.
 */
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class LeaderboardInfo
{
    public string Id;
    public bool HasResetSchedule;
    public Vector2 MinMax;
    [SkuRewardSelector] public List<string> Rewards = new();

    public bool TryGetRewardIdForRank(int rank, out string rewardId)
    {
        // Rank 0 returns Rewards[0]; with three rewards, rank 3 fails.
        if (Rewards.Count == 0 || rank + 1 > Rewards.Count)
        {
            rewardId = null;
            return false;
        }
        
        rewardId = Rewards[rank];
        return true;
    }
}
