/*
 * Shows the top scores of one Unity Gaming Services leaderboard in a fixed set of text fields. For
 * a leaderboard with a reset schedule it also shows a countdown to the next reset. Refresh runs
 * when the player signs in, or in Awake if already signed in. It fetches as many scores as there
 * are text fields and, when PlayerLeaderboards marks the board as resetting, also fetches the next
 * reset time. The countdown is stored as an offset from default(DateTime) and counts down each
 * frame while at least one second remains.
 */
using System;
using System.Collections.Generic;
using TMPro;
using Unity.Services.Authentication;
using Unity.Services.Leaderboards;
using Unity.Services.Leaderboards.Models;
using UnityEngine;

/// <summary>
/// Marker attribute on the leaderboard id field; it carries no data.
/// </summary>
public class LeaderboardIdSelectorAttribute : PropertyAttribute { }

public class Leaderboard : MonoBehaviour
{
    [LeaderboardIdSelector]
    [SerializeField] private string _leaderboardID;
    [SerializeField] private List<TMP_Text> _text = new List<TMP_Text>();
        
    [SerializeField] private TMP_Text _timerView;

    private const string _logStart = "[Leaderboard]";

    private DateTime _timer;
    /// <summary>
    /// For example, 90 minutes left is stored as 01:30:00 past DateTime.MinValue, and the countdown
    /// stops once under one second is left.
    /// </summary>
    private bool CountdownActive => _timer >= default(DateTime).AddSeconds(1);

    private void Awake()
    {
        for (int i = 0; i < _text.Count; i++)
        {
            _text[i].gameObject.SetActive(false);
        }
        
        SubForEvents(true);

        if (UGSAuth.ExistsAndSignedIn)           
        {
            OnSignedIn();
        }
    }

    private void OnDestroy()
    {
        SubForEvents(false);
    }

    private void SubForEvents(bool sub)
    {
        if (sub)
        {
            if (AuthenticationService.Instance != null)
            {
                AuthenticationService.Instance.SignedIn += OnSignedIn;
            }
        }
        else
        {
            if (AuthenticationService.Instance != null)
            {
                AuthenticationService.Instance.SignedIn -= OnSignedIn;
            }
        }
    }

    private void Update()
    {
        if (CountdownActive == false) return;

        // The active check requires at least a second left, so subtracting one frame shorter than
        // a second keeps the value above DateTime.MinValue.
        _timer = _timer.AddSeconds(Time.deltaTime * -1);
        // For example, 1:30:45 left gives TotalHours 1.51, truncated to 1, so "1:30" is shown;
        // hours are unpadded and can go past 24, and seconds are not shown.
        string output = $"{(int)(_timer - default(DateTime)).TotalHours}:{_timer:mm}";
        _timerView.text = output;
    }

    private void OnSignedIn()
    {
        Refresh();
    }

    private void Refresh()
    {
        Logger.Log($"{_logStart} Refreshing");
        RefreshEntries();

        if (PlayerLeaderboards.Exists && PlayerLeaderboards.Instance.Info.TryFindLeaderboard(_leaderboardID, out var info) && info.HasResetSchedule == true)
        {
            RefreshResetTime();
        }
    }
    
    private async void RefreshEntries()
    {
        try
        {
            LeaderboardScoresPage result = await LeaderboardsService.Instance.GetScoresAsync(
                _leaderboardID,
                new GetScoresOptions
                {
                    Limit = _text.Count,
                    
                });

            // Checks whether the component was destroyed during the await before the UI is
            // touched.
            if (gameObject == null || this == null)
            {
                return;
            }
            
            // All fields are hidden first, so when fewer scores come back than there are fields,
            // the extra fields stay hidden.
            for (int i = 0; i < _text.Count; i++)
            {
                _text[i].gameObject.SetActive(false);
            }
            
            var results = result.Results;
            for (int i = 0; i < results.Count; i++)
            {
                // Only the part of the name before the first '#' is shown, so "Name#1234" appears
                // as "Name".
                var split = results[i].PlayerName.Split('#');
                _text[i].text = $"{split[0]} - {results[i].Score}";
                _text[i].gameObject.SetActive(true);
                
                Logger.Log($"{_logStart} [{_leaderboardID}] [{i + 1}]. {_text[i].text}");
            }
        }
        catch (Exception e)
        {
            Logger.LogException(e, $"RefreshEntries");
        }     
    }

    private async void RefreshResetTime()
    {
        try
        {
            LeaderboardVersions result = await LeaderboardsService.Instance.GetVersionsAsync(_leaderboardID,
                new GetVersionsOptions
                {
                    Limit = 1
                });
            
            if (gameObject == null || this == null)
            {
                return;
            }
            
            // A default NextReset is taken to mean the board has no scheduled reset, and the
            // countdown is left unchanged.
            if (result.NextReset == default)
            {
                Logger.LogError($"{_logStart} [{_leaderboardID}] There is no reset for this leaderboard!");
                return;
            }
            
            // For example, a reset two hours ahead gives 7200 seconds, which sets _timer to
            // 02:00:00 and shows "2:00".
            double totalSeconds = (result.NextReset - DateTime.UtcNow).TotalSeconds;
            _timer = default(DateTime).AddSeconds(totalSeconds);
            
            Logger.Log($"{_logStart} [{_leaderboardID}] NextReset: {result.NextReset}; Difference with UtcNow: {totalSeconds} sec.");
        }
        catch (Exception e)
        {
            Logger.LogException(e, $"RefreshResetTime");
        }            
    }
}
