/*
 * An asset that pairs a resource type with its display name and texture, created from the
 * SO/ResourceInfo menu.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "NewResource", menuName = "SO/ResourceInfo", order = 51)]
public class ResourceInfo : ScriptableObject
{
    [SerializeField] private ResourceType _type;
    [SerializeField] private string _name;
    [SerializeField] private Texture2D _texture;

    public ResourceType Type => _type;
    public string Name => _name;
    public Texture2D Texture => _texture;
    
}
