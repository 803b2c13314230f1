/*
 * Data-free marker attribute for a property drawer on serialized fields.
 */
using UnityEngine;

public class SceneAttribute : PropertyAttribute
{
    public SceneAttribute()
    {

    }
}
