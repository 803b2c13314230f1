/*
 * Asset that holds every pack. It is filled by copying a list and searched by SKU or by
 * subscription id.
 */
using NaughtyAttributes;
using System.Collections.Generic;
using Unity.XR.CoreUtils;
using UnityEngine;

[CreateAssetMenu(fileName = "NewAllPacks", menuName = "SO/Skins/AllPacks", order = 51)]
public class AllPacks : ScriptableObject
{
	[ShowIf("Show", false), Unity.XR.CoreUtils.ReadOnly]
	public List<Pack> List = new List<Pack>();
	public bool Show;

	public void Fill(List<Pack> packs)
	{
		List.Clear();

		for (int i = 0; i < packs.Count; i++)
		{
			List.Add(packs[i]);
		}
	}

	public bool TryGetPack(string sku, out Pack pack)
	{
		pack = null;
		// Both sides are trimmed, so " Mod " matches "Mod", and the first match wins.
		sku = sku.Trim();
		for (int i = 0; i < List.Count; i++)
		{
			if (List[i].Sku.Trim() == sku)
			{
				pack = List[i];
				return true;
			}
		}

		return false;
	}

	public bool TryGetSubsPacks(string id, out List<SubscriptionPack> packs)
	{
		// Every subscription pack that contains the id is collected, and on a miss packs is an
		// empty list, not null.
		packs = new List<SubscriptionPack>();
		id = id.Trim();
		for (int i = 0; i < List.Count; i++)
		{
			if (List[i] is SubscriptionPack pack && pack.ContainsId(id))
			{
				packs.Add(pack);
			}
		}

		return packs.Count > 0;
	}
}
