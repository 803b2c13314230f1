/*
 * Asset that lists every skin and can be searched by asset id. It also holds a map of default
 * skins per category, built lazily.
 */
using NaughtyAttributes;
using System.Collections.Generic;
using Unity.XR.CoreUtils;
using UnityEngine;

[CreateAssetMenu(fileName = "NewAllSkins", menuName = "SO/Skins/AllSkins", order = 51)]
public class AllSkins : ScriptableObject
{
    [ShowIf("Show", false), Unity.XR.CoreUtils.ReadOnly]
    public List<SkinItem> List = new List<SkinItem>();
    public bool Show;

    private const string _logStart = "[AllSkins]";

    /// <summary>
    /// Neither this map nor its flag is serialized, and the map is built on the first
    /// TryGetDefaultSkin call.
    /// </summary>
    private readonly Dictionary<ItemCategory, SkinItem> _defaultSkins = new Dictionary<ItemCategory, SkinItem>();
    [System.NonSerialized]
    private bool _defaultInitialized;

    public void Fill(List<SkinItem> skins)
    {
        List.Clear();

        for (int i = 0; i < skins.Count; i++)
        {
            List.Add(skins[i]);
        }
    }

    private void FillDefault()
    {
        _defaultSkins.Clear();
        for (int i = 0; i < List.Count; i++)
        {
            if (List[i].Default)
            {
                Logger.Log($"{_logStart} Adding {List[i].AssetID} skin with {List[i].Category} category to default skins dict");
                // If several defaults share a category, the last one in List wins because the
                // indexer overwrites.
                _defaultSkins[List[i].Category] = List[i];
            }
        }
        _defaultInitialized = true;
    }

    public bool TryGetSkinByID(string id, out SkinItem skin)
    {
        skin = null;
        for (int i = 0; i < List.Count; i++)
        {
            // Returns the first skin with an equal AssetID; a miss logs an error and leaves skin
            // null.
            if (List[i].AssetID == id)
            {
                skin = List[i];
                return true;
            }
        }

        Logger.LogError($"{_logStart} Couldn't get skin with id {id}!");
        return false;
    }

    public bool TryGetDefaultSkin(ItemCategory category, out SkinItem skin)
    {
        skin = null;

        // Later calls reuse the built map, so defaults reflect List as it was at the first lookup.
        if (!_defaultInitialized)
        {
            FillDefault();
        }

        if (_defaultSkins.ContainsKey(category))
        {
            skin = _defaultSkins[category];
            return true;
        }

        Logger.LogError($"{_logStart} DefaultSkins couldn't find {category} Category!");
        return false;
    }
}
