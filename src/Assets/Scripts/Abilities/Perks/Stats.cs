public enum Stats
{
    Stamina
}
