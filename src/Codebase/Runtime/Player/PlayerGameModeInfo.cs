/*
 * Game-mode settings for a player, sent over the network as one value. The constructor turns
 * ramping on and sets every other option to off or zero. By contrast, default(PlayerGameModeInfo)
 * leaves ramping off and Initialized false, so Initialized tells a configured value from an empty
 * one.
 */
using Unity.Netcode;

public struct PlayerGameModeInfo : INetworkSerializable
{
    public float ReviveDelay;

    public bool RampingEnabled;

    public float FireRate;
    
    public bool InfiniteAmmo;
    
    public bool InfiniteStamina;
    
    public bool Initialized;

    public PlayerGameModeInfo(bool initialized)
    {
        ReviveDelay = 0;
        RampingEnabled = true;
        FireRate = 0;
        InfiniteAmmo = false;
        InfiniteStamina = false;
        Initialized = initialized;
    }

    public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
    {
        serializer.SerializeValue(ref Initialized);
        serializer.SerializeValue(ref ReviveDelay);
        serializer.SerializeValue(ref RampingEnabled);
        serializer.SerializeValue(ref FireRate);
        serializer.SerializeValue(ref InfiniteAmmo);
        serializer.SerializeValue(ref InfiniteStamina);
    }

    /// <summary>
    /// Initialized is left out of the text.
    /// </summary>
    public override string ToString()
    {
        return $"[{nameof(ReviveDelay)}]: {ReviveDelay}; [{nameof(RampingEnabled)}]: {RampingEnabled}; " +
            $"[{nameof(FireRate)}]: {FireRate}; [{nameof(InfiniteAmmo)}]: {InfiniteAmmo}; " +
            $"[{nameof(InfiniteStamina)}]: {InfiniteStamina}";
    }
}
