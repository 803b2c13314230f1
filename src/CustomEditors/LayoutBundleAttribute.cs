/*
 * Field marker with no data, read only by a property drawer.
 */
using UnityEngine;

public class LayoutBundleAttribute : PropertyAttribute
{
    public LayoutBundleAttribute()
    {

    }
}
