/// <summary>
/// Capture-the-flag mode that uses all GameMode behaviour unchanged.
/// </summary>
public class GameModeCTF : GameMode
{
    
}
