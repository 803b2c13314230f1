/*
 * Skin item that adds a color, and the color picker shows its alpha channel.
 */
using NaughtyAttributes;
using UnityEngine;

[CreateAssetMenu(fileName = "NewSkinItem", menuName = "SO/Skins/Color Skin", order = 51)]
public class ColorSkinItem : SkinItem
{
    [ColorUsage(true)] public Color Color;
}
