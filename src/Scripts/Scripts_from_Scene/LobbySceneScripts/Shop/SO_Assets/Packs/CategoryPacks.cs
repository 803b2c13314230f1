/*
 * Asset that groups one category's packs, with a sort by grade and a grade filter.
 */
using NaughtyAttributes;
using System.Collections.Generic;
using System.Linq;
using Unity.XR.CoreUtils;
using UnityEngine;

[CreateAssetMenu(fileName = "NewCategoryPacks", menuName = "SO/Skins/CategoryPacks", order = 51)]
public class CategoryPacks : ScriptableObject
{
    [ShowIf("Show", false), Unity.XR.CoreUtils.ReadOnly]
    public List<Pack> Packs = new List<Pack>();

    [OnChangedCallback("OnFieldChanged")] public ItemCategory Category;
    public PackGrades Grades;
    public bool Show;

    public void Add(Pack pack)
    {
        Packs.Add(pack);
    }

    public void Sort()
    {
        if(Grades == null)
        {
            Debug.LogWarning($"[{name}] Can't sort because Grades is null!");
            return;
        }

        // Buckets packs by grade string and keeps their order inside each bucket; a null Grade
        // would make the dictionary throw.
        Dictionary<string, List<Pack>> sorted = new Dictionary<string, List<Pack>>();
        for (int i = 0; i < Packs.Count; i++)
        {
            if (!sorted.ContainsKey(Packs[i].Grade))
            {
                sorted.Add(Packs[i].Grade, new List<Pack>());
            }

            sorted[Packs[i].Grade].Add(Packs[i]);
        }

        Packs.Clear();

        // Example: packs A(Rare), B(Common), C(Rare), D(Epic) with Grades Common, Rare become B,
        // A, C, D.
        for (int i = 0; i < Grades.List.Count; i++)
        {
            string grade = Grades.List[i].Name;
            if (sorted.ContainsKey(grade))
            {
                Packs.AddRange(sorted[grade]);
                sorted.Remove(grade);
            }
        }

        // Grades missing from Grades.List go last, in dictionary enumeration order, which the code
        // does not fix.
        foreach (var pair in sorted.Values)
        {
            Packs.AddRange(pair);
        }
    }

    public void OnFieldChanged()
    {
    }

    /// <summary>
    /// Returns a new list of the packs whose grade is in grades, in Packs order; the ref list is
    /// only read.
    /// </summary>
    public List<Pack> PacksWithGrades(ref List<string> grades)
    {
        List<Pack> res = new List<Pack>();
        for (int i = 0; i < Packs.Count; i++)
        {
            bool have = grades.Contains(Packs[i].Grade);
            if (have)
            {
                res.Add(Packs[i]);
            }
        }
        return res;
    }
}
