/*
 * Holds a team's start-area references: flags bank, team button, capture point, rest area and
 * spawn points. Start initialises the rest area for the team and finds the scene's capture point.
 * The spawn methods pick a start point by player index or at random among the free ones. The bank
 * methods forward reset, activate and deactivate to whichever banks are assigned, and disabling
 * the area raises OnDisabling.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;

public class StartArea : MonoBehaviour
{
    public TeamName Team;
    public Color TeamColor;
    public string ColorName;
    public FlagsBank FlagsBank;
    public List<Point> StartPoints;
    public Collider FlagsTrigger;
    public TeamButton TeamButton;
    public CapturePoint CapturePoint;
    public TouchBox TouchBox;
    public BreakOff BreakOff;
    public RestArea RestArea;
    public event UnityAction OnDisabling;
    private const string _logStart = "[StartArea]";

    private void Start()
    {
        if(RestArea != null)
        {
            RestArea.Init(Team);
        }
        // The capture point is always taken from the scene, replacing any value set in the
        // inspector.
        CapturePoint = FindAnyObjectByType<CapturePoint>();
        
        Logger.Log(gameObject.name + " is initialized");
    }

    private void OnDisable()
    {
        OnDisabling?.Invoke();
    }
    /// <summary>
    /// Returns the point at the player's index, so player 2 gets StartPoints[2]; an index past the
    /// end logs an error and returns a random point instead.
    /// </summary>
    public Transform FindFreePoint(int playerId)
    {
        // This is not a copy; freePoints refers to the StartPoints list itself.
        List<Point> freePoints = StartPoints;

        if (playerId >= freePoints.Count)
        {
            Logger.LogError($"{_logStart} [{nameof(FindFreePoint)}] playerId: {playerId} is bigger than size of points list!");
            return freePoints[Random.Range(0, freePoints.Count)].transform;
        }

        return freePoints[playerId].transform;
    }
    public Transform FindRandomFreePoint(IEnumerable<Transform> taken)
    {
        List<Transform> takenList = taken.ToList();
        List<Transform> freePoints = new List<Transform>();

        Logger.Log($"{_logStart} {Team} [{nameof(FindRandomFreePoint)}]");

        for (int i = 0; i < takenList.Count; i++)
        {
            Logger.Log($"{_logStart} {Team} {takenList[i].name} is taken");
        }

        // Collects the points whose transforms are not in taken. If every point is taken, a random
        // taken transform is returned so the caller still gets a spawn, which may then be shared.
        for (int i = 0; i < StartPoints.Count; i++)
        {
            Point p = StartPoints[i];
            if (taken.Contains(p.transform)) continue;

            freePoints.Add(p.transform);
        }
        Logger.Log($"{_logStart} {Team} Free points list count: {freePoints.Count}");
        if(freePoints.Count > 0)
        {
            return freePoints[Random.Range(0, freePoints.Count)];
        }
        else
        {
            return takenList[Random.Range(0, takenList.Count)];
        }
    }
    public void ResetBanksValues()
    {
        // Each bank is optional and is skipped when unassigned.
        if (FlagsBank != null)
        {
            FlagsBank.ResetState();
        }
        if (TeamButton != null)
        {
            TeamButton.ResetState();
        }
    }
    public void ActivateBanks()
    {
        if (FlagsBank != null)
        {
            FlagsBank.Activate();
        }
        if (TeamButton != null)
        {
            TeamButton.Activate();
        }
    }
    public void DeactivateBanks()
    {
        if (FlagsBank != null)
        {
            FlagsBank.Deactivate();
        }
        if (TeamButton != null)
        {
            TeamButton.Deactivate();
        }
    }
}
