/*
 * Keeps a per-game tally of round winners and logs the overall result when the game mode enters
 * its end-of-game state. On enable it subscribes to the game mode. Once teams are initialised, it
 * takes both teams and listens to each team's round-win event, appending the winner to an ordered
 * list. At end of game the list is counted into a result for team A, team B or a draw, and the
 * winner's start area colour is logged.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

public class ModeStats : MonoBehaviour
{
    private readonly List<Team> _roundsWinners = new List<Team>();

    [SerializeField] private GameMode _gameMode;

    private Team _teamA;
    private Team _teamB;
    private Team _gameWinner;

    private void OnEnable()
    {
        _gameMode.TeamsInited += OnTeamsInited;
        _gameMode.StateChanged += OnModeStateChanged;
    }

    private void OnDisable()
    {
        if (_teamA != null)
        {
            _teamA.TeamWinRound -= OnTeamWinRound;
        }

        if (_teamB != null)
        {
            _teamB.TeamWinRound -= OnTeamWinRound;
        }
    }

    private void OnTeamsInited()
    {
        // This subscription is dropped at once, so the teams are taken and their events subscribed
        // only once.
        _gameMode.TeamsInited -= OnTeamsInited;

        _teamA = _gameMode.TeamA;
        _teamB = _gameMode.TeamB;

        _teamA.TeamWinRound += OnTeamWinRound;
        _teamB.TeamWinRound += OnTeamWinRound;
    }

    private void OnModeStateChanged(State prevState, State state)
    {
        if (state is EndOfGame)
        {
            var modeResult = CalculateWinner(_roundsWinners);
            // On a draw, _gameWinner is left unchanged and the final message does not use it.
            if (modeResult != GameResult.Draw)
                _gameWinner = modeResult == GameResult.TeamA ? _teamA : _teamB;
            string final = modeResult == GameResult.Draw ? "Draw!" : $"Winner is team {_gameWinner.StartArea.ColorName}!";
            Logger.Log("[ModeStats] Game finished! Game result: " + final);
        }
    }

    private void OnTeamWinRound(TeamName team)
    {
        // A team name that matches neither start area yields null. It is still appended, and
        // CalculateWinner counts it as a team B win.
        Team teamScore = FindTeamByName(team);
        _roundsWinners.Add(teamScore);

        string teamName = teamScore == _teamA ? "Team A" : "Team B";
        Logger.Log($"[{nameof(ModeStats)}] Round {_gameMode.FinishedRounds} ended. " + "Winner is " + teamName);
        Logger.Log($"[{nameof(ModeStats)}] Team A Points: {_teamA.WinningPoints}");
        Logger.Log($"[{nameof(ModeStats)}] Team B Points: {_teamB.WinningPoints}");
    }

    private Team FindTeamByName(TeamName team)
    {
        if (_teamA.StartArea.Team == team) return _teamA;
        return _teamB.StartArea.Team == team ? _teamB : null;
    }

    /// <summary>
    /// Every entry that isn't team A counts for team B. For example, A, B, B gives 1 to 2 and
    /// TeamB, while an empty list gives 0 to 0 and Draw.
    /// </summary>
    private GameResult CalculateWinner(List<Team> results)
    {
        int teamAWins = 0, teamBWins = 0;
        foreach (Team t in results)
        {
            if (t == _teamA)
                teamAWins++;
            else
                teamBWins++;
        }

        if (teamAWins == teamBWins) return GameResult.Draw;
        return teamAWins > teamBWins ? GameResult.TeamA : GameResult.TeamB;
    }

    private enum GameResult
    {
        TeamA,
        TeamB,
        Draw
    }
}
