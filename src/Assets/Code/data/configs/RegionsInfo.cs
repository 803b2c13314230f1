/*
 * Lists region assets, exposes them read-only, and checks whether an IP string exactly equals any
 * region's Ip.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "NewRegionsInfo", menuName = "SO/RegionsInfo", order = 51)]
public class RegionsInfo : ScriptableObject
{
    [SerializeField] private List<RegionInfo> _regions = new();

    /// <summary>
    /// AsReadOnly wraps the list on every access, so callers can't add or remove regions through
    /// it.
    /// </summary>
    public IReadOnlyList<RegionInfo> Regions => _regions.AsReadOnly();

    public bool Contains(string ip)
    {
        for (int i = 0; i < _regions.Count; i++)
        {
            if (ip == _regions[i].Ip)
            {
                return true;
            }
        }
        return false;
    }
}
