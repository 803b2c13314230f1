/*
 * Empty ScriptableObject type, creatable from the asset menu.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "NewSkinTemplatesInfo", menuName = "SO/Skins/Editor/SkinTemplatesInfo", order = 51)]
public class SkinTemplatesInfo : ScriptableObject
{

}
