/*
 * JSON shape of a saved layout: the environment scene name and the placed units, written by
 * LayoutEditor and read by LayoutEditor and CustomLayout.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class Layout
{
    public string Environment;
    public List<LayoutEditor.LayoutUnitInfo> Units = new List<LayoutEditor.LayoutUnitInfo>();
}
