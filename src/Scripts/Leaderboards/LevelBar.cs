/*
 * Shows level progress as the current level, next level, bar fill and XP text, all derived from an
 * XP value through the curve in LevelsInfo. Standalone bars read the current XP in Awake, and the
 * others wait for Init.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class LevelBar : MonoBehaviour
{
    #region Fields

        [SerializeField]
        private bool _standalone = false;
        [SerializeField]
        private LevelsInfo _levelsInfo = null;
        [SerializeField]
        private TMP_Text _from = null;
        [SerializeField]
        private TMP_Text _to = null;
        [SerializeField]
        private TMP_Text _progress = null;
        [SerializeField]
        private Image _bar = null;

    #endregion

    #region Unity Events ========================================================================

        private void Awake()
        {
            // Without an initialized Auth there is no XP attribute to read, so the bar is left as
            // authored.
            if (!_standalone) return;
            if (!Auth.ExistsAndInitialized) return;

            int curXP = _levelsInfo.GetCurrentXP();
            Init(curXP);
        }

        #endregion

    #region Methods =============================================================================

        /// <summary>
        /// Example with LevelsInfo diff 100: 350 XP is level 2 (300) heading to level 3 (600), so
        /// the fill is (350-300)/(600-300) ≈ 0.17 and the text reads 350/600.
        /// </summary>
        public void Init(int curXP)
        {
            int curLevel = _levelsInfo.GetLevelForXP(curXP);
            _from.text = curLevel.ToString();

            int nextLevel = Mathf.Clamp(curLevel + 1, 0, _levelsInfo.MaxLevel);
            _to.text = nextLevel.ToString();
            
            int curMinXP = _levelsInfo.GetLevelXP(curLevel);
            int nextMinXP = _levelsInfo.GetLevelXP(nextLevel);
            
            float amount = 1f;
            // At max level the next level clamps to the same level, so both thresholds match, and
            // a curve with no XP gives a next threshold of 0; both cases show a full bar instead
            // of dividing by zero.
            if (curMinXP != nextMinXP && nextMinXP != 0)
            {
                amount = (float)(curXP - curMinXP) / (float)(nextMinXP - curMinXP);
            }
            _bar.fillAmount = amount;
            
            _progress.text = $"{curXP}/{nextMinXP}";
        }
        #endregion
}
