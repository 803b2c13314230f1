/*
 * Defines a season's level curve, where reaching level n needs diff × n × (n+1) / 2 XP, along with
 * the XP granted per kill and per objective. Current XP is read from a user attribute named after
 * the season, and levels come from scanning the thresholds.
 */
using System.Globalization;
using UnityEngine;
using Xsolla.Demo;
using Xsolla.UserAccount;

[CreateAssetMenu(fileName = "NewLevelsInfo", menuName = "SO/LevelsInfo", order = 51)]
public class LevelsInfo : ScriptableObject
{
    #region Fields

        [SerializeField]
        private int _diff = 0;
        [SerializeField]
        private int _maxLevel = 0;
        [SerializeField]
        private int _xpPerKill = 0;
        [SerializeField]
        private int _xpPerObjective = 0;
        [SerializeField]
        private string _season;
        private const string _logStart = "[LevelsInfo]";

        #endregion

    #region Properties ==========================================================================

        /// <summary>
        /// Attribute key, e.g. season S1 gives S1_XP.
        /// </summary>
        public string XPKey => _season + "_XP";
        public Vector2Int MinMaxXP => new Vector2Int(0, GetLevelXP(_maxLevel));
        public int MaxLevel => _maxLevel;
        public int XPPerKill => _xpPerKill;
        public int XPPerObjective => _xpPerObjective;

        #endregion

    #region Methods =============================================================================

        /// <summary>
        /// Example with _diff 100: level 3 gives a step of 300 and 3 × (100 + 300) / 2 = 600;
        /// levels outside 0..maxLevel are clamped first.
        /// </summary>
        public int GetLevelXP(int level)
        {
            level = Mathf.Clamp(level, 0, _maxLevel);
            int diff = GetXPDiffToLevel(level);
            return level * (_diff + diff) / 2;
        }

        /// <summary>
        /// Returns nextLvl × _diff, the XP step into that level, capped at the max level; level 0
        /// has no step.
        /// </summary>
        private int GetXPDiffToLevel(int nextLvl)
        {
            if (nextLvl == 0) return 0;
            if (nextLvl > _maxLevel)
            {
                nextLvl = _maxLevel;
            }
            return _diff + (nextLvl - 1) * _diff;
        }

        /// <summary>
        /// Get current amount of XP for current season.
        /// </summary>
        public int GetCurrentXP()
        {
            var attribute = MonoSingleton<UserAttributes>.Instance.GetAttribute(XPKey, out var error);
            int curXP = 0;
            if (attribute != null)
            {
                Logger.Log($"{_logStart} [GetCurrentXP] xp attribute: {attribute.value}");
                // A missing attribute or an unparsable value leaves XP at 0.
                int.TryParse(attribute.value, NumberStyles.Number, CultureInfo.InvariantCulture.NumberFormat, out curXP);
            }
            
            return curXP;
        }

        public int GetCurrentLevel()
        {
            int xp = GetCurrentXP();
            return GetLevelForXP(xp);
        }

        /// <summary>
        /// Returns the highest level whose threshold is at or below xp, e.g. 350 XP with _diff 100
        /// gives level 2; below level 1's threshold gives 0, and at or above the max threshold
        /// gives the max.
        /// </summary>
        public int GetLevelForXP(int xp)
        {
            if (xp < GetLevelXP(1)) return 0;
            if (xp >= GetLevelXP(_maxLevel)) return _maxLevel;

            int level = 0;
            for (int i = 1; i <= _maxLevel; i++)
            {
                if (xp < GetLevelXP(i))
                {
                    level = i - 1;
                    break;
                }
            }
            return level;
        }
        #endregion
}
