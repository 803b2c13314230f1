/*
 * Holds a region's name and IP in an asset, while Enabled and LastPing are runtime-only fields,
 * and LastPing starts at -1.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "NewRegion", menuName = "SO/Region", order = 51)]
public class RegionInfo : ScriptableObject
{
    public string Name;
    public string Ip;
    [System.NonSerialized] public bool Enabled = true;
    [System.NonSerialized] public int LastPing = -1;
}
