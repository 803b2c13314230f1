/*
 * Shows the logged-in user's rank card. The stored rating from RatingInfo is mapped to a rank, a
 * rank group and the next rank, and a bar shows progress through the current rank's range. The
 * first Refresh also builds one text row per saved recent match from PlayerPrefs. ResetRank asks
 * RatingInfo to reset the rating and passes Refresh as the callback for after the change is
 * pushed.
 */
using System;
using MasterServerToolkit.Extensions;
using TMPro;
using Unity.Services.Authentication;
using UnityEngine;
using UnityEngine.UI;
using Xsolla;
using Xsolla.UserAccount;

public class RankView : MonoBehaviour
{
    [SerializeField] private RatingInfo _info;

    [SerializeField] private Image _back;
    [SerializeField] private TMP_Text _rankTxt;
    [SerializeField] private TMP_Text _rankGroupTxt;
    [SerializeField] private TMP_Text _ratingTxt;
    [SerializeField] private TMP_Text _idTxt;
    [SerializeField] private Transform _recentMatchesContainer;
    [SerializeField] private TMP_Text _matchInfoTemplate;

    [SerializeField] private TMP_Text _rankFrom;
    [SerializeField] private TMP_Text _rankTo;
    [SerializeField] private Image _progress;

    private bool _recentMatchesIntialized;

    private void Awake()
    {
        if (!Auth.ExistsAndLoggedIn)
        {
            return;
        }

        if (Auth.Instance.UserInfo != null)
        {
            Refresh();
        }
    }

    public void Refresh()
    {
        // Substring(0, 6) needs an id of at least six characters.
        _idTxt.text = Auth.Instance.UserInfo.id.Substring(0, 6);
        float rating = _info.GetCurrentRating();
        RatingInfo.Rank rank = _info.GetRankForRating(rating);
        _back.color = rank.Color;
        _rankTxt.text = rank.Name;
        RatingInfo.RankGroup group = _info.GetGroupForRating(rating);
        _rankGroupTxt.text = group.Name;
        _ratingTxt.text = ((int)rating).ToString();
        _rankFrom.text = rank.Name;
        RatingInfo.Rank next = _info.GetNextRank(rank);
        _rankTo.text = next.Name;
        // Example: for a rank of 101..200 and a rating of 150, from is 101, to is 99 and progress
        // is (int)49 / 99 ≈ 0.49. The cast truncates only the distance, not the quotient.
        float from = rank.RatingFrom;
        float to = rank.RatingTo - from;
        // A rank of zero width leaves the bar full.
        float progress = 1;
        if (to != 0)
        {
            progress = (int)(rating - from) / to;
        }
        _progress.fillAmount = progress;

        // Rows are built only once per component lifetime, so later Refresh calls don't add
        // matches saved afterwards.
        if (!_recentMatchesIntialized)
        {
            ClearRecentMatchesViews();
            _recentMatchesIntialized = true;

            for (int i = 1; i <= _info.RecentMatchesToSave; i++)
            {
                // Keys run from "Last Match Info 1" up to the configured count, and missing keys
                // are skipped. Each value needs at least two ';' parts. The first part holds three
                // '|' pieces that replace '@', '#' and '*' in the template, and the second is a
                // number that replaces '_'.
                string key = "Last Match Info " + i;
                if (PlayerPrefs.HasKey(key))
                {
                    string[] whole = PlayerPrefs.GetString(key).Split(';');

                    string[] pair = whole[0].Split('|');
                    TMP_Text infoTxt = Instantiate(_matchInfoTemplate, _recentMatchesContainer);
                    infoTxt.text = infoTxt.text.Replace("@", pair[0]);
                    infoTxt.text = infoTxt.text.Replace("#", pair[1]);
                    infoTxt.text = infoTxt.text.Replace("*", pair[2]);

                    float ratingDiff = float.Parse(whole[1]);
                    // Negative differences are shown in red as they are; zero and gains get a "+"
                    // and are shown in green.
                    string ratingDiffTxt = ratingDiff < 0 ? ratingDiff.ToString().ToRed() : ("+" + ratingDiff).ToString().ToGreen();
                    infoTxt.text = infoTxt.text.Replace("_", ratingDiffTxt);
                }
            }
        }
    }

    /// <summary>
    /// Destroy takes effect after the current frame's update, so childCount stays the same while
    /// this loop runs.
    /// </summary>
    private void ClearRecentMatchesViews()
    {
        for (int i = 0; i < _recentMatchesContainer.childCount; i++)
        {
            Destroy(_recentMatchesContainer.GetChild(i).gameObject);
        }
    }

    public void ResetRank()
    {
        _info.ResetRating(Refresh);
    }
}
