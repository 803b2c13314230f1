/*
 * Holds the team a rest area belongs to, assigned through Init.
 */
using UnityEngine;

public class RestArea : MonoBehaviour
{
    private TeamName _teamName;
    public TeamName TeamName => _teamName;

    public void Init(TeamName teamName)
    {
        _teamName = teamName;
    }
}
