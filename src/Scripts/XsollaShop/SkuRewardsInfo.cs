/*
 * Asset listing SKU rewards, with editor-time checks on reward ids and lookup by id.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

[CreateAssetMenu(fileName = "NewSkuRewardsInfo", menuName = "SO/SkuRewardsInfo", order = 51)]
public class SkuRewardsInfo : ScriptableObject
{
    #region Fields

        [SerializeField]
        private List<SKUReward> _rewards = new List<SKUReward>();

    #endregion

    #region Properties ==========================================================================

        private const string _logStart = "[SkuRewardsInfo]";
        
        public List<SKUReward> All => _rewards;

        #endregion

    #region Unity Events ========================================================================

        /// <summary>
        /// Runs when the asset is edited: an id longer than 256 characters, or one holding anything
        /// besides ASCII letters, digits and underscores, is logged and cleared. A cleared id also
        /// fails the pattern, so it keeps logging on each validation until a new id is entered.
        /// </summary>
        private void OnValidate()
        {
            for (int i = 0; i < _rewards.Count; i++)
            {
                // Length check
                if (_rewards[i].Id.Length > 256)
                {
                    Logger.LogError($"{_logStart} Reward id length can't be bigger than 256!");
                    _rewards[i].Id = string.Empty;
                    continue;
                }
                // Characters check
                if (!Regex.IsMatch(_rewards[i].Id, "^[A-Za-z0-9_]+$"))
                {
                    Logger.LogError($"{_logStart} Reward id can consist of only letters, numbers and underscores!");
                    _rewards[i].Id = string.Empty;
                }
            }
        }

        #endregion

    #region Methods =============================================================================

        /// <summary>
        /// Returns the first reward whose id matches exactly, so later duplicates are ignored, and
        /// outputs null and false when none match.
        /// </summary>
        public bool TryGetRewardById(string id, out SKUReward reward)
        {
            for (int i = 0; i < _rewards.Count; i++)
            {
                if (id != _rewards[i].Id) continue;

                reward = _rewards[i];
                return true;
            }

            reward = null;
            return false;
        }
        #endregion
}
