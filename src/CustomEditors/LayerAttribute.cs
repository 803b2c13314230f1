/*
 * Empty PropertyAttribute marker for a property drawer to act on.
 */
using UnityEngine;

public class LayerAttribute : PropertyAttribute
{
    public LayerAttribute()
    {

    }
}
