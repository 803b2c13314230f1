/// <summary>
/// When a player joining mid-game enters: immediately or next round.
/// </summary>
public enum MidGameJoinModes
{
    Immediate,
    NextRound
}
