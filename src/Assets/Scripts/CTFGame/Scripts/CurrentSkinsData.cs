/*
 * Serializable holder for the names of the selected mask, suit and marker skins; the constructor
 * sets all three.
 */
using System;
using UnityEngine;

[Serializable]
public class CurrentSkinsData
{
    public string MaskSkinName;
    public string SuitSkinName;
    public string MarkerSkinName;

    public CurrentSkinsData(string maskName, string suitName, string markerName)
    {
        MaskSkinName = maskName;
        SuitSkinName = suitName;
        MarkerSkinName = markerName;
    }
}
