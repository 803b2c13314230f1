public enum ResourceType
{
    Currency
}
