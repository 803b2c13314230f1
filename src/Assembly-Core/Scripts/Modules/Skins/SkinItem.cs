/*
 * Asset describing one skin: its pack, category, default flag, source model and the AssetID that
 * skin lookups and saved attributes use. AddToSource registers the asset in its pack.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "NewSkinItem", menuName = "SO/Skins/Skin", order = 51)]
public class SkinItem : ScriptableObject
{
    [OnChangedCallback("OnFieldChanged")]
    public Pack Source;

    public bool Default;

    public ItemCategory Category;

    public GameObject SourceModel;

    public string AssetID;


    public void AddToSource()
    {
        Source.Add(this);
    }

    public virtual void OnFieldChanged() { }
}
