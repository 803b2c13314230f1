/*
 * ScriptableObject that groups unit prefabs by bundle name. GetUnitByType scans the bundles in
 * order and returns the first prefab whose Type matches. GetUnitsFromBundle returns the stored
 * list itself for the first bundle with that name. Both methods return null when nothing matches.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "NewLayoutUnits", menuName = "SO/LayoutUnits", order = 51)]
public class LayoutUnits : ScriptableObject
{
    [System.Serializable] 
    public class BundleUnits
    {
        [LayoutBundle]
        public string Bundle;
        public List<LayoutUnit> List = new();
    }
        
    [SerializeField] 
    private List<BundleUnits> _list = new();

    public LayoutUnit GetUnitByType(string type)
    {
        for (int b = 0; b < _list.Count; b++)
        {
            var list = _list[b].List;
            for (int i = 0; i < list.Count; i++)
            {
                if (type == list[i].Type)
                {
                    return list[i];
                }
            }
        }
        
        return null;
    }

    public List<LayoutUnit> GetUnitsFromBundle(string bundle)
    {
        for (int i = 0; i < _list.Count; i++)
        {
            if (bundle == _list[i].Bundle)
            {
                return _list[i].List;
            }
        }

        return null;
    }
}
