public enum KickSource
{
    Ping,
    Moderator,
    LoadingTimeout,
    Cheating,
    TeamKills
}
