/*
 * Serializable holder of one name; the alias maps to System.SerializableAttribute.
 */
using UnityEngine;
using SerializableObject = System.SerializableAttribute;

[SerializableObject]
public class LayoutBundle
{
    public string Name;
}
