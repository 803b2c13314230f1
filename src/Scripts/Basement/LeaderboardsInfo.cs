/*
 * Asset holding the configured leaderboards, exposed as the live list and searchable by id.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "Leaderboards", menuName = "SO/Leaderboards", order = 51)]
public class LeaderboardsInfo : ScriptableObject
{
    #region Fields

        [SerializeField]
        private List<LeaderboardInfo> _leaderboards = new List<LeaderboardInfo>();

    #endregion

    #region Properties ==========================================================================

        public List<LeaderboardInfo> All => _leaderboards;

        #endregion

    #region Methods =============================================================================

        /// <summary>
        /// Linear search by exact, case-sensitive id that returns the first match, so a later
        /// duplicate is never found; it outputs null and false when nothing matches.
        /// </summary>
        public bool TryFindLeaderboard(string id, out LeaderboardInfo leaderboard)
        {
            leaderboard = null;
            for (int i = 0; i < _leaderboards.Count; i++)
            {
                if (id != _leaderboards[i].Id) continue;

                leaderboard = _leaderboards[i];
                return true;
            }

            return false;
        }
        #endregion
}
