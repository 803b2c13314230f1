using NaughtyAttributes;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// The Paintable class defines the properties and textures for a game object that is paintable, and is responsible for initializing the render textures used for painting.
/// </summary>
public class Paintable : MonoBehaviour
{
    // Defines the available texture sizes
    public enum TextureSize { _256, _512, _1024, _2048 }

    // Reference to the game object's renderer
    [SerializeField] private Renderer _renderer;

    /// <summary>
    /// This is read by Painter as _ExtendDistance on every hit.
    /// </summary>
    [SerializeField] private float _uvIslandsExtendDistance = 5f;

    [SerializeField, Tooltip("Vertical offset from object's base location to actual center of model.")]
    private float _pivotYOffset = 1f;

    [SerializeField, Tooltip("Additional offsets used for locating the nearest pivot point during painting. Useful for more complex objects with multiple transforms that need to be considered during paintball impacts.")]
    private List<Vector3> _additionalPivotsOffsets = new List<Vector3>();

    // The size of the textures used for painting
    private const TextureSize _rtSize = TextureSize._1024;

    // Render textures for different purposes
    private RenderTexture _maskRT;
    private RenderTexture _extendIslandsRT;
    private RenderTexture _uvIslandsRT;
    private RenderTexture _allMasksRT;

    // ID for the mask texture property
    private readonly int _maskTextureID = Shader.PropertyToID("_MaskTexture");

    #region Getters
    public RenderTexture MaskRT => _maskRT;
    public RenderTexture ExtendIslandsRT => _extendIslandsRT;
    public RenderTexture UVIslandsRT => _uvIslandsRT;
    public RenderTexture AllMasksRT => _allMasksRT;
    public Renderer Renderer => _renderer;
    public float UVIslandsExtendDistance => _uvIslandsExtendDistance;
    /// <summary>
    /// The Y offset is scaled per axis by localScale. With up = (0,1,0), scale (2,2,2) and offset
    /// 1, the pivot is position + (0,2,0).
    /// </summary>
    public Vector3 PivotPosition => transform.position + Vector3.Scale(transform.localScale, transform.up * _pivotYOffset);
    #endregion

    private void Awake()
    {
        // If no renderer is assigned, use the first MeshRenderer found in the children objects
        if (_renderer == null)
        {
            // A MeshRenderer in the children is preferred over a SkinnedMeshRenderer.
            _renderer = GetComponentInChildren<MeshRenderer>();

            // If no MeshRenderer was found, use the first SkinnedMeshRenderer found in the children objects
            if (_renderer == null)
                _renderer = GetComponentInChildren<SkinnedMeshRenderer>();
        }
    }

    /// <summary>
    /// Initializes the render textures used for painting and assigns them to their respective materials. 
    /// The size of the render textures is determined by the constant "_rtSize"; they use the ARGB32 format with generated mipmaps.
    /// </summary>
    private void Start()
    {
        // Determine the size of the render texture based on the "_rtSize" constant
        int rtSize = GetTextureSize(_rtSize);

        // Create the "_maskRT" render texture with the specified size, mipmap usage, and format
        _maskRT = new RenderTexture(rtSize, rtSize, 0, RenderTextureFormat.ARGB32)
        {
            useMipMap = true,
            autoGenerateMips = true
        };

        // Create the "_extendIslandsRT" and "_uvIslandsRT" render textures with the same properties as "_maskRT"
        _extendIslandsRT = new RenderTexture(_maskRT.descriptor);
        // Copying the mask descriptor gives all four textures the same size, format and mip
        // settings.
        _uvIslandsRT = new RenderTexture(_maskRT.descriptor);
        _allMasksRT = new RenderTexture(_maskRT.descriptor);

        // Assign "_extendIslandsRT" to the "_maskTextureID" property of the "_renderer" material
        _renderer.material.SetTexture(_maskTextureID, _extendIslandsRT);

        // Initialize the "Painter" singleton instance with the current Paintable object and render textures
        Painter.Instance.InitPaintable(this);
    }

    /// <summary>
    /// Find the pivot point closest to a given position and return a new Vector3.
    /// </summary>
    /// <param name="position">The position to compare to the pivot points.</param>
    /// <returns>The Vector3 representing the closest pivot point.</returns>
    public Vector3 FindClosestPivot(Vector3 position)
    {
        // With no additional offsets, the base pivot is returned. Because the comparison is
        // strict, the base pivot also wins ties.
        Vector3 closestPivot = PivotPosition;
        float closestDistance = Vector3.Distance(closestPivot, position);

        // Loop through each of the additional pivots offsets
        foreach (Vector3 pivot in _additionalPivotsOffsets)
        {
            // Transform the pivot by the game object's local rotation and scale
            Vector3 transformedPivot = transform.localRotation * pivot;
            // Offsets are rotated by localRotation and then scaled per axis. For example, (1,0,0)
            // with no rotation and scale (2,1,1) becomes (2,0,0).
            transformedPivot = Vector3.Scale(transformedPivot, transform.localScale);

            // Calculate the world position of the pivot
            Vector3 worldPivot = PivotPosition + transformedPivot;

            // Calculate the distance between the pivot and the given position
            float distance = Vector3.Distance(worldPivot, position);

            // If the distance is less than the current closest distance, update the closest pivot and distance
            if (distance < closestDistance)
            {
                closestPivot = worldPivot;
                closestDistance = distance;
            }
        }

        // Return the closest pivot as a new Vector3
        return closestPivot;
    }

    private void OnDestroy()
    {
        // Release the memory allocated for the render textures
        if (_maskRT != null) _maskRT.Release();
        if (_extendIslandsRT != null) _extendIslandsRT.Release();
        if (_uvIslandsRT != null) _uvIslandsRT.Release();
        if (_allMasksRT != null) _allMasksRT.Release();
    }

    /// <summary>
    /// Determines the size of the render texture based on the given constant value.
    /// </summary>
    /// <param name="size">The size constant.</param>
    /// <returns>The corresponding size of the render texture.</returns>
    private int GetTextureSize(TextureSize size)
    {
        // Determine the corresponding render texture size based on the input size constant
        switch (size)
        {
            case TextureSize._256:
                return 256;
            case TextureSize._512:
                return 512;
            case TextureSize._1024:
                return 1024;
            case TextureSize._2048:
                return 2048;
            // Unlisted values fall back to 1024.
            default:
                return 1024;
        }
    }
}
