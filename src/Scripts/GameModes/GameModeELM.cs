/// <summary>
/// GameMode subclass that adds nothing and uses all base behaviour unchanged.
/// </summary>
public class GameModeELM : GameMode 
{
}
