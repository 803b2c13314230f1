/*
 * Editor-made asset holding named grades with display colours; TryGetGradeByName scans the list in
 * order and returns the first entry whose name matches.
 */
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class PackGrade
{
    public string Name;

    public Color Color;
}

[CreateAssetMenu(fileName = "NewPackGrades", menuName = "SO/Skins/PackGrades", order = 51)]
public class PackGrades : ScriptableObject
{
    public List<PackGrade> List = new List<PackGrade>();

    public bool TryGetGradeByName(string name, out PackGrade grade)
    {
        grade = null;

        // String equality here is ordinal and case-sensitive; with duplicate names the earliest
        // entry wins, and with no match grade stays null and false is returned.
        for (int i = 0; i < List.Count; i++)
        {
            if (List[i].Name == name)
            {
                grade = List[i];

                return true;
            }
        }

        return false;
    }
}
