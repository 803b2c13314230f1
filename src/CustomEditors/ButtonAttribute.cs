/*
 * Data-free field marker; any Inspector effect comes from a property drawer.
 */
using UnityEngine;

public class ButtonAttribute : PropertyAttribute
{
    public ButtonAttribute()
    {

    }
}
