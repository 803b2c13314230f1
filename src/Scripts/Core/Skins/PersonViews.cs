/// <summary>
/// Camera view modes; FPV is an alias sharing First's value.
/// </summary>
public enum PersonViews
{
    First,
    Third,
    FPV = First
}
