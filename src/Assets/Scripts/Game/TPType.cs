public enum TPType
{
    Start,
    Rest
}
