/*
 * Holds the scene references a watch skin exposes: a TMP text for time and a list of hit-indicator
 * objects.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class WatchSkinInfo : SkinInfo
{
    [SerializeField] private TMP_Text _time;
    public TMP_Text Time => _time;

    public List<GameObject> HitIndicators => _hitIndicators;

    [SerializeField] private List<GameObject> _hitIndicators = new();
}
