/*
 * Fills a profile stats panel from user attributes once a user is logged in. Init waits a second,
 * refreshes the attributes, and calls Load on success and on failure alike. Load writes the
 * nickname, id, rank and level, then puts each stat into its text by replacing the _symbol
 * placeholder. It then derives kills per match and the kill/death ratio. A stat that can't be
 * loaded keeps its placeholder and has its amount set to -1, which suppresses any ratio that
 * depends on it.
 */
using TMPro;
using UnityEngine;
using Xsolla.Demo;

public class StatsBoard : MonoBehaviour
{
    [SerializeField] private RatingInfo _ratingInfo;
    [SerializeField] private LevelsInfo _levelsInfo;
    [SerializeField] private TMP_Text _nickname;
    [SerializeField] private TMP_Text _id;
    [SerializeField] private TMP_Text _kills;
    [SerializeField] private TMP_Text _deaths;
    [SerializeField] private TMP_Text _objectives;
    [SerializeField] private TMP_Text _score;
    [SerializeField] private TMP_Text _matches;

    [SerializeField] private TMP_Text _kd;
    [SerializeField] private TMP_Text _km;
    [SerializeField] private TMP_Text _rank;
    [SerializeField] private TMP_Text _level;
    [SerializeField] private LevelBar _levelBar;
    [SerializeField] private string _symbol;

    private int _killsAmount;
    private int _deathsAmount;
    private int _matchesAmount;

    private void Start()
    {
        Init();
    }

    public void Init()
    {
        // Nothing is loaded without a logged-in user and user info.
        if (!Auth.ExistsAndLoggedIn || Auth.Instance.UserInfo == null) return;

        Utils.WaitAndPerform(1f, () =>
        {
            // Load runs on both outcomes, so a failed refresh still shows whatever GetAttribute
            // returns at that point.
            UserAttributes.Instance.UpdateAttributes(Load, e => Load());
        }, false);
    }

    private void Load()
    {
        _nickname.text = Auth.Instance.UserInfo.nickname;
        _id.text = Auth.Instance.UserInfo.id;

        _rank.text = _ratingInfo.GetCurrentRank().Name;

        int xp = _levelsInfo.GetCurrentXP();
        LoadLevelInfo(xp);

        foreach (PlayerStats stat in System.Enum.GetValues(typeof(PlayerStats)))
        {
            switch (stat)
            {
                case PlayerStats.Kills:
                    TryLoadStat(_kills, "Kills", out _killsAmount);
                    break;
                case PlayerStats.Deaths:
                    TryLoadStat(_deaths, "Deaths", out _deathsAmount);
                    break;
                case PlayerStats.Objectives:
                    TryLoadStat(_objectives, "Objectives", out int _);
                    break;
                case PlayerStats.Score:
                    TryLoadStat(_score, "Score", out int _);
                    break;
                case PlayerStats.Matches:
                    TryLoadStat(_matches, "Matches", out _matchesAmount);
                    break;
            }
        }

        // Both ratios need kills; -1 means the Kills attribute was missing.
        if (_killsAmount == -1) return;

        if (_matchesAmount != -1)
        {
            float km = (float)_killsAmount / (float)_matchesAmount;
            // For example, 25 kills over 10 matches writes 2.5.
            _km.text = _km.text.Replace(_symbol, $"{km:0.0}");
        }
        if(_deathsAmount != -1)
        {
            // With zero deaths the ratio shows 0.0; otherwise 12 kills and 4 deaths show 3.0.
            float kd = 0;
            if (_deathsAmount > 0)
            {
                kd = (float)_killsAmount / _deathsAmount;
            }
            _kd.text = _kd.text.Replace(_symbol, $"{kd:0.0}");
        }
    }
    private void LoadLevelInfo(int xp)
    {
        int level = _levelsInfo.GetLevelForXP(xp);
        _level.text = level.ToString();

        _levelBar.Init(xp);
    }
    /// <summary>
    /// Returns -1 and leaves the text unchanged when the attribute is missing; otherwise it parses
    /// the value and substitutes it for _symbol. Once the placeholder is replaced, a later Load on
    /// the same text finds no _symbol to update.
    /// </summary>
    private bool TryLoadStat(TMP_Text view, string key, out int statValue)
    {
        statValue = -1;

        var stat = Xsolla.Demo.UserAttributes.Instance.
            GetAttribute(key, out Xsolla.Demo.UserAttributes.AttributesError _);
        if (stat == null) return false;

        statValue = int.Parse(stat.value);

        view.text = view.text.Replace(_symbol, stat.value);

        return true;
    }
}
