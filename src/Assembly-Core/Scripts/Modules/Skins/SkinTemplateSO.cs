/*
 * Empty ScriptableObject type, creatable from the asset menu.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "NewSkinTemplate", menuName = "SO/Skins/Editor/SkinTemplate", order = 51)]
public class SkinTemplateSO : ScriptableObject
{
    
}
