/// <summary>
/// Empty serializable class that declares no members.
/// </summary>
[System.Serializable]
public class SkinTemplate
{
    
}
