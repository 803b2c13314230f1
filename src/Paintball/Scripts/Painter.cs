using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// The Painter class handles the painting of game objects that have a Paintable component attached. 
/// It uses Command Buffers and Materials to draw on the render textures of Paintable components.
/// This class follows the singleton pattern to ensure that only one instance of the Painter is 
/// active in the game at any time.
/// </summary>
public class Painter : MonoBehaviour
{
    // Material id's used for painting.
    private readonly int _prepareUVID = Shader.PropertyToID("_PrepareUV");
    /// <summary>
    /// These names must match the properties that the _painter and _extendIslands shaders declare.
    /// </summary>
    private readonly int _positionID = Shader.PropertyToID("_PainterPosition");
    private readonly int _paintablePositionID = Shader.PropertyToID("_PaintableWorldPosition");
    private readonly int _hardnessID = Shader.PropertyToID("_Hardness");
    private readonly int _alphaStrengthID = Shader.PropertyToID("_AlphaStrength");
    private readonly int _colorStrengthID = Shader.PropertyToID("_ColorStrength");
    private readonly int _radiusID = Shader.PropertyToID("_Radius");
    private readonly int _colorID = Shader.PropertyToID("_Color");
    private readonly int _textureID = Shader.PropertyToID("_MainTexture");
    private readonly int _brushTextureID = Shader.PropertyToID("_BrushTexture");
    private readonly int _extendDistanceId = Shader.PropertyToID("_ExtendDistance");

    // Material id for the UV islands mask.
    private readonly int _uvIslandsID = Shader.PropertyToID("_UVIslands");

    // Shader references for painting and extending islands.
    [SerializeField] private Shader _painter;
    [SerializeField] private Shader _extendIslands;

    // Materials created from the shaders.
    private Material _paintMaterial;
    private Material _extendMaterial;

    // Command buffer for queuing up paint commands.
    private CommandBuffer _commandBuffer;

    // Singleton.
    public static Painter Instance { get; private set; }

    /// <summary>
    /// A duplicate destroys itself and returns before it creates any material or buffer. Its
    /// OnDestroy then sees a null buffer, which the ?. handles. The kept instance survives scene
    /// loads.
    /// </summary>
    public void Awake()
    {
        // Set up the singleton instance.
        if (Instance != null)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
        DontDestroyOnLoad(gameObject);

        // Create materials and command buffer.
        _paintMaterial = new Material(_painter);
        _extendMaterial = new Material(_extendIslands);
        _commandBuffer = new CommandBuffer();
    }

    /// <summary>
    /// Only the instance that got through Awake owns a buffer to release.
    /// </summary>
    private void OnDestroy()
    {
        // If Command Buffer is active, we must release it before we destroy it (https://forum.unity.com/threads/commandbuffer-release-must-be-called.1322155/).
        _commandBuffer?.Release();
    }

    /// <summary>
    /// Initializes the paintable object by clearing its render textures and preparing them for painting.
    /// </summary>
    /// <param name="paintable">The Paintable component to initialize.</param>
    public void InitPaintable(Paintable paintable)
    {
        // Get the paintable's render textures and renderer.
        var maskRT = paintable.MaskRT;
        // Commands are only recorded here and run at ExecuteCommandBuffer. The buffer is shared
        // and cleared after each run; without that Clear, earlier commands would replay on the
        // next execute.
        var uvIslandsRT = paintable.UVIslandsRT;
        var extendIslandsRT = paintable.ExtendIslandsRT;
        var allMasksRT = paintable.AllMasksRT;
        var renderer = paintable.Renderer;

        // Set the active render texture to the mask texture.
        _commandBuffer.SetRenderTarget(maskRT);
        _commandBuffer.ClearRenderTarget(true, true, Color.clear);

        // Set the active render texture to the extend texture.
        _commandBuffer.SetRenderTarget(extendIslandsRT);
        _commandBuffer.ClearRenderTarget(true, true, Color.clear);

        // Set the active render texture to the AllMasks texture.
        _commandBuffer.SetRenderTarget(allMasksRT);
        // AllMasks must start empty because Paint feeds it back in as _MainTexture. Material
        // values are read when the buffer runs, so _PrepareUV = 1 applies to the DrawRenderer
        // below.
        _commandBuffer.ClearRenderTarget(true, true, Color.clear);

        // Set the prepare UV property of the material to 1.
        _paintMaterial.SetFloat(_prepareUVID, 1f);

        // Set the active render texture to the UV islands texture.
        _commandBuffer.SetRenderTarget(uvIslandsRT);

        // Render the renderer using the prepare UV material.
        _commandBuffer.DrawRenderer(renderer, _paintMaterial);

        // Execute the command buffer to perform the initialization.
        Graphics.ExecuteCommandBuffer(_commandBuffer);

        // Clear the command buffer to prepare it for the next painting operation.
        _commandBuffer.Clear();
    }

    /// <summary>
    /// Paints a paintable object with a brush at the specified position and with the specified parameters.
    /// </summary>
    /// <param name="paintable">The Paintable component to paint.</param>
    /// <param name="brush">The brush texture to paint with.</param>
    /// <param name="pivotPos">The pivot position of the paintball.</param>
    /// <param name="localPos">The position to paint the brush at, in local space.</param>
    /// <param name="radius">The radius of the brush.</param>
    /// <param name="hardness">The hardness of the brush edges.</param>
    /// <param name="alphaStrength">The alpha strength of the brush.</param>
    /// <param name="colorStrength">The color strength of the brush.</param>
    /// <param name="color">The color of the brush.</param>
    public void Paint(Paintable paintable, Texture2D brush, Vector3 pivotPos, Vector3 localPos, float radius, float hardness, float alphaStrength, float colorStrength, Color color)
    {
        // Get all the necessary textures from the paintable.
        var maskRT = paintable.MaskRT;
        // The paint material is shared, so _PrepareUV must be reset to 0 after InitPaintable left
        // it at 1.
        var uvIslandsRT = paintable.UVIslandsRT;
        var extendIslandsRT = paintable.ExtendIslandsRT;
        var allMasksRT = paintable.AllMasksRT;
        var renderer = paintable.Renderer;

        // Set the material properties based on the parameters.
        _paintMaterial.SetFloat(_prepareUVID, 0);
        _paintMaterial.SetVector(_paintablePositionID, pivotPos);
        _paintMaterial.SetVector(_positionID, localPos);
        _paintMaterial.SetFloat(_hardnessID, hardness);
        _paintMaterial.SetFloat(_alphaStrengthID, alphaStrength);
        _paintMaterial.SetFloat(_colorStrengthID, colorStrength);
        _paintMaterial.SetFloat(_radiusID, radius);
        // The accumulated AllMasks texture is the input, so each hit is drawn on top of all
        // earlier ones into MaskRT.
        _paintMaterial.SetTexture(_textureID, allMasksRT);
        _paintMaterial.SetTexture(_brushTextureID, brush);
        _paintMaterial.SetColor(_colorID, color);

        // Set the material properties for the extend material.
        _extendMaterial.SetTexture(_uvIslandsID, uvIslandsRT);
        // Order matters: the hit is drawn into MaskRT, copied back into AllMasks for the next hit,
        // then extended across UV island edges into ExtendIslandsRT, which is the texture the
        // renderer shows.
        _extendMaterial.SetFloat(_extendDistanceId, paintable.UVIslandsExtendDistance);

        // Set the render target to the mask texture.
        _commandBuffer.SetRenderTarget(maskRT);

        // Draw the renderer using the paint material.
        _commandBuffer.DrawRenderer(renderer, _paintMaterial);

        // Set the render target to the AllMasks texture.
        _commandBuffer.SetRenderTarget(allMasksRT);

        // Copy the mask texture to the AllMasks texture.
        _commandBuffer.Blit(maskRT, allMasksRT);

        // Set the render target to the extend texture.
        _commandBuffer.SetRenderTarget(extendIslandsRT);

        // Copy the mask texture to the extend texture using the extend material.
        _commandBuffer.Blit(maskRT, extendIslandsRT, _extendMaterial);

        // Execute the command buffer to perform the painting.
        Graphics.ExecuteCommandBuffer(_commandBuffer);

        // Clear the command buffer.
        _commandBuffer.Clear();
    }
}
