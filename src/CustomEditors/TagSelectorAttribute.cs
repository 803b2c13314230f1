/*
 * Field marker for a property drawer; its one flag starts false.
 */
using UnityEngine;

public class TagSelectorAttribute : PropertyAttribute
{
    public bool UseDefaultTagFieldDrawer = false;

    public TagSelectorAttribute()
    {

    }
}
