/*
 * Asset holding a capture point's tuning: the base fill speed in percent per second, the extra
 * speed per additional ally, the multiplier for the empty-point speed, the seconds a team must
 * hold the point, and which team owns the bottom and top bars.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "NewCapturePointInfo", menuName = "SO/CapturePointInfo", order = 51)]
public class CapturePointInfo : ScriptableObject
{
    [Tooltip("Percents per second"), SerializeField] private float _captureSpeed;
    [SerializeField] private int _allySpeedBoost;
    [SerializeField, Range(0f, 2f)] private float _progressDecreaseSpeedMultiplier;
    [SerializeField] private float _timeToHold;
    [SerializeField] private TeamName _bottomTeamName;
    [SerializeField] private TeamName _topTeamName;

    public float CaptureSpeed => _captureSpeed;
    public int AllySpeedBoost => _allySpeedBoost;
    public float ProgressDecreaseSpeedMultiplier => _progressDecreaseSpeedMultiplier;
    public float TimeToHold => _timeToHold;
    public TeamName BottomTeamName => _bottomTeamName;
    public TeamName TopTeamName => _topTeamName;
}
