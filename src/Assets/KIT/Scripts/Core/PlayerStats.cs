public enum PlayerStats
{
    Kills,
    Deaths,
    Objectives,
    Score,
    Matches
}
