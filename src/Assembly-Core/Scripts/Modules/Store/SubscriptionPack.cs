/*
 * Pack that carries its own list of ids. ContainsId returns true on the first exact string match
 * in that list.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "NewSubscriptionPack", menuName = "SO/Skins/SubscriptionPack", order = 51)]
public class SubscriptionPack : Pack
{
    public List<string> Ids = new();

    public bool ContainsId(string id)
    {
        for (int i = 0; i < Ids.Count; i++)
        {
            if (id == Ids[i])
                return true;
        }

        return false;
    }
}
