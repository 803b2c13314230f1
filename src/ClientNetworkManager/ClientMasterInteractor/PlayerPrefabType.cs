/// <summary>
/// Picks between a player prefab and a spectator prefab.
/// </summary>
public enum PlayerPrefabType
{
    Player,
    Spectator
}
