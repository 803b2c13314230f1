/*
 * Asset holding two party timing values, TimeToReconnect and GameConnectionTime, both under the
 * same SnapRange limits.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "NewPartySettings", menuName = "SO/PartySettings", order = 51)]
public class PartySettings : ScriptableObject
{
    [SnapRange(0.25f, 20f, 0.1f)]
    public float TimeToReconnect;

    [SnapRange(0.25f, 20f, 0.1f)]
    public float GameConnectionTime;
}
