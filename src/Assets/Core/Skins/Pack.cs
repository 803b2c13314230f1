/*
 * Skin pack asset created from the editor menu, holding a list of skin items with a SKU, grade,
 * category and flags; unlocking runs the base unlock, then logs a warning with the SKU and asset
 * name.
 */
using System.Collections.Generic;
using NaughtyAttributes;
using Unity.XR.CoreUtils;
using UnityEngine;
using UnityEngine.Rendering;

[CreateAssetMenu(fileName = "NewPack", menuName = "SO/Skins/Pack", order = 51)]
public class Pack : UnlockableItem
{
    /// <summary>
    /// Appends with no duplicate check, so adding the same item twice lists it twice.
    /// </summary>
    public void Add(SkinItem item)
    {
        Skins.Add(item);
    }

    public override void Unlock()
    {
        base.Unlock();

        Logger.LogWarning($"[Pack] {Sku}:{name} Unlocked!");
    }

    [ShowIf("Show", false), Unity.XR.CoreUtils.ReadOnly] public List<SkinItem> Skins = new List<SkinItem>();

    public string Sku;

    [PackGradeSelector]
    public string Grade;

    [OnChangedCallback("OnFieldChanged")]
    public ItemCategory Category;

    public bool Moderator;

    public bool Show = false;
}
