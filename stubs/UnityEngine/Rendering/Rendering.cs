// Stand-in for UnityEngine (Unity engine): renderers, materials, shaders, cameras, textures, meshes and Gizmos; nothing is drawn, state is kept.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum RenderTextureFormat { ARGB32, Depth, ARGBHalf, Default = 7 }
    public enum CursorLockMode { None, Locked, Confined }

    public class Shader : Object
    {
        private static readonly Dictionary<string, int> _ids = new Dictionary<string, int>();
        private static readonly Dictionary<string, Shader> _shaders = new Dictionary<string, Shader>();

        public static int PropertyToID(string name)
        {
            if (!_ids.TryGetValue(name, out int id))
            {
                id = _ids.Count + 1;
                _ids[name] = id;
            }
            return id;
        }

        /// <summary>
        /// Any name creates and caches a Shader, so this never returns null; Unity returns null
        /// when no shader of that name exists.
        /// </summary>
        public static Shader Find(string name)
        {
            if (!_shaders.TryGetValue(name, out Shader s))
            {
                s = new Shader { name = name };
                _shaders[name] = s;
            }
            return s;
        }
    }

    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> _values = new Dictionary<int, object>();

        public bool isEmpty => _values.Count == 0;
        public void Clear() => _values.Clear();
        public void SetColor(string name, Color value) => _values[Shader.PropertyToID(name)] = value;
        public void SetColor(int nameID, Color value) => _values[nameID] = value;
        public void SetFloat(string name, float value) => _values[Shader.PropertyToID(name)] = value;
        public void SetFloat(int nameID, float value) => _values[nameID] = value;
        public Color GetColor(int nameID) => _values.TryGetValue(nameID, out object v) ? (Color)v : default;
        public float GetFloat(int nameID) => _values.TryGetValue(nameID, out object v) ? (float)v : 0f;
    }

    public class Material : Object
    {
        private static readonly int _colorId = Shader.PropertyToID("_Color");
        private readonly Dictionary<int, object> _values = new Dictionary<int, object>();
        private readonly HashSet<string> _keywords = new HashSet<string>();

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader == null ? "" : shader.name;
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            _values = new Dictionary<int, object>(source._values);
            _keywords = new HashSet<string>(source._keywords);
        }

        public Shader shader { get; set; }
        public Color color { get => GetColor(_colorId); set => SetColor(_colorId, value); }

        private T Get<T>(int id, T fallback) => _values.TryGetValue(id, out object v) ? (T)v : fallback;

        public void SetColor(int nameID, Color value) => _values[nameID] = value;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public Color GetColor(int nameID) => Get(nameID, Color.white);
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public void SetFloat(int nameID, float value) => _values[nameID] = value;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public float GetFloat(int nameID) => Get(nameID, 0f);
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public void SetInt(int nameID, int value) => _values[nameID] = (float)value;
        public void SetInt(string name, int value) => SetInt(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => _values[nameID] = value;
        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public Vector4 GetVector(int nameID) => Get(nameID, Vector4.zero);
        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));
        public void SetTexture(int nameID, Texture value) => _values[nameID] = value;
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public Texture GetTexture(int nameID) => Get<Texture>(nameID, null);
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);
    }

    public class Renderer : Component
    {
        private Material[] _shared = new Material[0];
        private Material[] _instances;
        private MaterialPropertyBlock _block;

        public bool enabled { get; set; } = true;
        /// <summary>
        /// This is always false here; Unity reports true once the renderer has been combined into a
        /// static batch.
        /// </summary>
        public bool isPartOfStaticBatch => false;

        public Material[] sharedMaterials
        {
            get => (Material[])_shared.Clone();
            set
            {
                _shared = (Material[])value.Clone();
                _instances = null;
            }
        }

        public Material sharedMaterial
        {
            get => _shared.Length > 0 ? _shared[0] : null;
            set => sharedMaterials = _shared.Length > 1 ? new[] { value }.Concat(_shared.Skip(1)).ToArray() : new[] { value };
        }

        public Material[] materials
        {
            get
            {
                if (_instances == null)
                {
                    _instances = _shared.Select(m => m == null ? null : new Material(m) { name = m.name + " (Instance)" }).ToArray();
                    _shared = (Material[])_instances.Clone();
                }
                return (Material[])_instances.Clone();
            }
            set
            {
                _shared = (Material[])value.Clone();
                _instances = (Material[])value.Clone();
            }
        }

        public Material material
        {
            get
            {
                Material[] m = materials;
                return m.Length > 0 ? m[0] : null;
            }
            set => sharedMaterial = value;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            _block = new MaterialPropertyBlock();
            if (properties != null)
            {
                foreach (KeyValuePair<int, object> kv in properties._values)
                {
                    _block._values[kv.Key] = kv.Value;
                }
            }
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.Clear();
            if (_block != null)
            {
                foreach (KeyValuePair<int, object> kv in _block._values)
                {
                    dest._values[kv.Key] = kv.Value;
                }
            }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class ParticleSystemRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite;
        public Color color = Color.white;
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] _positions = new Vector3[2];

        public int positionCount
        {
            get => _positions.Length;
            set => Array.Resize(ref _positions, value);
        }

        public void SetPosition(int index, Vector3 position) => _positions[index] = position;
        public Vector3 GetPosition(int index) => _positions[index];

        public void SetPositions(Vector3[] positions) => Array.Copy(positions, _positions, Math.Min(positions.Length, _positions.Length));
    }

    public class Mesh : Object
    {
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
        /// <summary>
        /// This returns and replaces the shared mesh itself. Unity's mesh getter gives the filter
        /// its own copy of the shared mesh on first access, so edits made through it here reach
        /// every filter sharing that mesh.
        /// </summary>
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
    }


    public struct RenderTextureDescriptor
    {
        public RenderTextureDescriptor(int width, int height, RenderTextureFormat colorFormat, int depthBufferBits)
        {
            this.width = width;
            this.height = height;
            this.colorFormat = colorFormat;
            this.depthBufferBits = depthBufferBits;
            useMipMap = false;
            autoGenerateMips = true;
        }

        public int width { get; set; }
        public int height { get; set; }
        public RenderTextureFormat colorFormat { get; set; }
        public int depthBufferBits { get; set; }
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; }
    }

    public class RenderTexture : Texture
    {
        private RenderTextureDescriptor _desc;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format = RenderTextureFormat.Default) : this(new RenderTextureDescriptor(width, height, format, depth))
        {
        }

        public RenderTexture(RenderTextureDescriptor desc)
        {
            _desc = desc;
        }

        public RenderTextureDescriptor descriptor => _desc;
        public override int width { get => _desc.width; set => _desc.width = value; }
        public override int height { get => _desc.height; set => _desc.height = value; }
        public RenderTextureFormat format { get => _desc.colorFormat; set => _desc.colorFormat = value; }
        public bool useMipMap { get => _desc.useMipMap; set => _desc.useMipMap = value; }
        public bool autoGenerateMips { get => _desc.autoGenerateMips; set => _desc.autoGenerateMips = value; }
        public bool IsCreated { get; private set; }
        public bool Create() => IsCreated = true;
        public void Release() => IsCreated = false;
    }

    public class Texture2D : Texture
    {
    }

    public class Sprite : Object
    {
        public Texture2D texture;
        public Bounds bounds;
    }

    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        public int cullingMask = -1;

        public static Camera main
        {
            get
            {
                Camera[] all = FindObjectsOfType<Camera>().Where(c => c.isActiveAndEnabled).ToArray();
                // When no active camera is tagged MainCamera, this falls back to the first active
                // camera; Unity returns null in that case.
                return all.FirstOrDefault(c => c.CompareTag("MainCamera")) ?? all.FirstOrDefault();
            }
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float t = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            // The projection takes its aspect from the whole screen and treats fieldOfView as a
            // vertical perspective angle. Unity maps through the camera's own pixel rect, so
            // results differ for cameras that do not cover the full screen.
            float aspect = (float)Screen.width / Screen.height;
            return new Vector3((v.x / (v.z * t * aspect) + 1f) * 0.5f * Screen.width, (v.y / (v.z * t) + 1f) * 0.5f * Screen.height, v.z);
        }

        public void Render()
        {
        }
    }

    public struct LOD
    {
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
        }

        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;
    }

    public class LODGroup : Component
    {
        private LOD[] _lods = new LOD[0];

        public bool enabled { get; set; } = true;
        public int lodCount => _lods.Length;
        public LOD[] GetLODs() => (LOD[])_lods.Clone();
        public void SetLODs(LOD[] lods) => _lods = (LOD[])lods.Clone();
    }

    public static class Gizmos
    {
        public static Color color = Color.white;
        public static Matrix4x4 matrix = Matrix4x4.identity;

        public static void DrawCube(Vector3 center, Vector3 size)
        {
        }
    }

    public static class Graphics
    {
        public static void ExecuteCommandBuffer(Rendering.CommandBuffer buffer)
        {
        }
    }

    public static class QualitySettings
    {
        private static int _level;

        static QualitySettings()
        {
            EngineHost.OnReset += () => _level = 0;
        }
        public static string[] names = { "Very Low", "Low", "Medium", "High", "Very High", "Ultra" };
        public static int GetQualityLevel() => _level;
        public static void SetQualityLevel(int index, bool applyExpensiveChanges = true) => _level = Mathf.Clamp(index, 0, names.Length - 1);
    }

    public class LightProbes : Object
    {
        public static event Action needsRetetrahedralization;

        /// <summary>
        /// This does nothing, and needsRetetrahedralization is never raised in this stub, whereas
        /// Unity raises that event when the loaded light probes change.
        /// </summary>
        public static void Tetrahedralize()
        {
        }
    }

    public static class Cursor
    {
        public static CursorLockMode lockState;
        public static bool visible = true;
    }
}

namespace UnityEngine.Rendering
{
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }

    public class CommandBuffer
    {
        private readonly List<string> _commands = new List<string>();

        public string name { get; set; } = "";
        /// <summary>
        /// This counts recorded commands, not bytes; for example, two Blit calls give 2. Unity
        /// reports the buffer's size in bytes.
        /// </summary>
        public int sizeInBytes => _commands.Count;
        public void Clear() => _commands.Clear();
        public void Release() => _commands.Clear();
        public void SetRenderTarget(RenderTexture rt) => _commands.Add("SetRenderTarget " + rt?.name);
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor) => _commands.Add("ClearRenderTarget " + clearDepth + " " + clearColor + " " + backgroundColor);
        public void DrawRenderer(Renderer renderer, Material material) => _commands.Add("DrawRenderer " + renderer?.name + " " + material?.name);
        public void Blit(Texture source, RenderTexture dest) => _commands.Add("Blit " + source?.name + " " + dest?.name);
        public void Blit(Texture source, RenderTexture dest, Material mat) => _commands.Add("Blit " + source?.name + " " + dest?.name + " " + mat?.name);
    }
}
