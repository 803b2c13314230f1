/*
 * Asset holding a list of strings, created from the SO/LayoutBundles asset menu.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "NewLayoutBundles", menuName = "SO/LayoutBundles", order = 51)]
public class LayoutBundles : ScriptableObject
{
    public List<string> List = new List<string>();
}
