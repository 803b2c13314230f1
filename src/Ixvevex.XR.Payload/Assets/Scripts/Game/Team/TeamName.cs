/// <summary>
/// Two playing teams, Red and Blue; None is the default value.
/// </summary>
public enum TeamName
{
    None,
    Red,
    Blue
}
