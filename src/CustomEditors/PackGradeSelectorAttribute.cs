/*
 * Empty PropertyAttribute; a property drawer gives it any behavior.
 */
using UnityEngine;

public class PackGradeSelectorAttribute : PropertyAttribute
{
    public PackGradeSelectorAttribute()
    {

    }
}
