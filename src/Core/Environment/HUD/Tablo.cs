/*
 * Shows red and blue scores and the round number on three text labels. After Start shows zeros, a
 * client call to Init finds the team start areas and the ClientServerInteractor in
 * ObjectsRegistry. It then subscribes to round and winning-point changes and pushes the current
 * values at once. OnDisable removes those subscriptions.
 */
using UnityEngine;
using TMPro;


public class Tablo : MonoBehaviour
{
    #region Serializable Variables
    [SerializeField] private TMP_Text _redScoreCount;
    [SerializeField] private TMP_Text _blueScoreCount;
    [SerializeField] private TMP_Text _roundsCount;
    #endregion


    #region Private Variables
    private StartArea _redStartArea;
    private StartArea _blueStartArea;
    private ClientServerInteractor _interactor;
    #endregion


    #region Unity Methods
    private void Start()
    {
        _redScoreCount.text = "0";
        _blueScoreCount.text = "0";
        _roundsCount.text = "0";
    }

    private void OnDisable()
    {
        if (_interactor != null)
        {
            _interactor.ModeRoundChanged -= OnModeRoundChanged;
            _interactor.WinningPointsChanged -= OnWinningPointsChanged;
        }
    }
    #endregion


    #region Public Methods
    public void Init()
    {
        if (Utils.IsNotClient)
            return;

        // Once an interactor is found, later calls do nothing. If the lookup fails, Init can be
        // called again and the areas are rescanned.
        if (_interactor != null)
            return;

        ObjectsRegistry.TryGetObjectsOfType(typeof(StartArea), out var areas);

        for (int i = 0; i < areas.Count; i++)
        {
            var area = (StartArea)areas[i];
            // Any area whose team is not Red is stored as blue. If several areas share a team, the
            // last one found wins.
            if(area.Team == TeamName.Red)
            {
                _redStartArea = area;
            }
            else
            {
                _blueStartArea = area;
            }
        }

        if (ObjectsRegistry.TryGetObjectOfType(typeof(ClientServerInteractor), out var result))
        {
            _interactor = (ClientServerInteractor)result;
            _interactor.ModeRoundChanged += OnModeRoundChanged;
            _interactor.WinningPointsChanged += OnWinningPointsChanged;

            // These calls copy the current state, because the events only report later changes.
            OnModeRoundChanged(_interactor.Round);
            OnWinningPointsChanged(TeamName.Red, _interactor.TeamAPoints);
            OnWinningPointsChanged(TeamName.Blue, _interactor.TeamBPoints);

            Logger.Log($"{name} is initialized");
        }
    }
    #endregion


    #region Private Methods
    private void OnModeRoundChanged(int round)
    {
        _roundsCount.text = round.ToString();
    }

    private void OnWinningPointsChanged(TeamName team, int winPoints)
    {
        if (TryFindTeamInfoByName(team, out var area, out var scoreLabel))
        {
            scoreLabel.text = winPoints.ToString();
        }
    }

    /// <summary>
    /// Matches the team against the stored areas and returns the label to write. It returns false
    /// when no stored area has that team, so score updates for that team are dropped.
    /// </summary>
    private bool TryFindTeamInfoByName(TeamName team, out StartArea area, out TMP_Text scoreLabel)
    {
        area = null;
        scoreLabel = null;

        if (_redStartArea != null && _redStartArea.Team == team)
        {
            area = _redStartArea;
            scoreLabel = _redScoreCount;
            return true;
        }

        if (_blueStartArea != null && _blueStartArea.Team == team)
        {
            area = _blueStartArea;
            scoreLabel = _blueScoreCount;
            return true;
        }

        return false;
    }
    #endregion
}
