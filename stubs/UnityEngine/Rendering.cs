// Stand-in for the Unity engine: only what the plug-in and the start reach.
using System;
using System.Collections.Generic;
using System.Linq;
using StbImageSharp;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public partial class Renderer : Component
    {
        private Material[] _materials = new Material[0];
        private MaterialPropertyBlock _block = new MaterialPropertyBlock();

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        public Material[] sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set => _materials = (Material[])value.Clone();
        }

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set => _materials = new[] { value };
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            _block = new MaterialPropertyBlock();
            // Unity accepts null here to clear the renderer's block; this stub calls CopyTo on the
            // argument, so null throws.
            properties.CopyTo(_block);
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            _block.CopyTo(dest);
        }
    }

    public partial class MeshRenderer : Renderer
    {
    }

    public partial class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }

        /// <summary>Linear-blend skinning of the shared mesh by the current bones, in this renderer's space
        /// (with useScale the renderer's scale stays in the vertices, else it is divided out).</summary>
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            // Unity's bake also applies the renderer's blend shape weights; this stub ignores
            // them, and sets only vertices, normals, the first uv set and submesh triangles on the
            // target mesh.
            Mesh source = sharedMesh;
            Transform t = transform;
            Matrix4x4 toLocal = useScale
                ? Matrix4x4.TRS(t.position, t.rotation, Vector3.one).inverse
                : t.localToWorldMatrix.inverse;
            Matrix4x4 unskinned = toLocal * t.localToWorldMatrix;
            Matrix4x4[] bindposes = source.bindposes;
            var skin = new Matrix4x4[Math.Min(bones.Length, bindposes.Length)];
            for (int i = 0; i < skin.Length; i++)
            {
                skin[i] = bones[i] != null ? toLocal * bones[i].localToWorldMatrix * bindposes[i] : unskinned;
            }
            Vector3[] vertices = source.vertices;
            Vector3[] normals = source.normals;
            BoneWeight[] weights = source.boneWeights;
            for (int v = 0; v < vertices.Length; v++)
            {
                Matrix4x4 m = v < weights.Length ? Blend(skin, weights[v], unskinned) : unskinned;
                vertices[v] = m.MultiplyPoint3x4(vertices[v]);
                if (v < normals.Length)
                {
                    normals[v] = m.MultiplyVector(normals[v]).normalized;
                }
            }
            mesh.vertices = vertices;
            mesh.normals = normals;
            mesh.uv = source.uv;
            mesh.subMeshCount = source.subMeshCount;
            for (int s = 0; s < source.subMeshCount; s++)
            {
                mesh.SetTriangles(source.GetTriangles(s), s);
            }
            mesh.RecalculateBounds();
        }

        private static Matrix4x4 Blend(Matrix4x4[] skin, BoneWeight w, Matrix4x4 fallback)
        {
            var m = new Matrix4x4();
            float total = 0f;
            int[] index = { w.boneIndex0, w.boneIndex1, w.boneIndex2, w.boneIndex3 };
            float[] weight = { w.weight0, w.weight1, w.weight2, w.weight3 };
            for (int k = 0; k < 4; k++)
            {
                if (weight[k] <= 0f || index[k] < 0 || index[k] >= skin.Length)
                {
                    continue;
                }
                total += weight[k];
                for (int e = 0; e < 16; e++)
                {
                    m[e / 4, e % 4] += skin[index[k]][e / 4, e % 4] * weight[k];
                }
            }
            return total > 0f ? m : fallback;
        }
    }

    public partial class LineRenderer : Renderer
    {
        private Vector3[] _positions = new Vector3[0];

        public bool loop { get; set; }
        public bool useWorldSpace { get; set; } = true;
        public int numCapVertices { get; set; }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public Gradient colorGradient { get; set; } = new Gradient();

        public int positionCount
        {
            get => _positions.Length;
            set
            {
                var resized = new Vector3[value];
                Array.Copy(_positions, resized, Math.Min(value, _positions.Length));
                _positions = resized;
            }
        }

        public void SetPosition(int index, Vector3 position)
        {
            _positions[index] = position;
        }

    }

    public partial class TrailRenderer : Renderer
    {
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public Gradient colorGradient { get; set; } = new Gradient();
    }

    public partial class ParticleSystemRenderer : Renderer
    {
    }

    public partial class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public partial class Mesh : Object
    {
        private Vector3[] _vertices = new Vector3[0];
        private Vector3[] _normals = new Vector3[0];
        private Vector2[] _uv = new Vector2[0];
        private Vector4[] _tangents = new Vector4[0];
        private BoneWeight[] _boneWeights = new BoneWeight[0];
        private Matrix4x4[] _bindposes = new Matrix4x4[0];
        private int[][] _triangles = { new int[0] };

        /// <summary>
        /// The index format is only stored and no vertex count is checked against it, unlike Unity,
        /// where a 16-bit index format limits a mesh to 65535 vertices.
        /// </summary>
        public IndexFormat indexFormat { get; set; }
        /// <summary>
        /// Unity's Mesh.bounds can also be set directly; here only RecalculateBounds changes it.
        /// </summary>
        public Bounds bounds { get; private set; }

        public Vector3[] vertices { get => Copy(_vertices); set => _vertices = Copy(value); }
        public Vector3[] normals { get => Copy(_normals); set => _normals = Copy(value); }
        public Vector2[] uv { get => Copy(_uv); set => _uv = Copy(value); }
        public Vector4[] tangents { get => Copy(_tangents); set => _tangents = Copy(value); }
        public BoneWeight[] boneWeights { get => Copy(_boneWeights); set => _boneWeights = Copy(value); }
        public Matrix4x4[] bindposes { get => Copy(_bindposes); set => _bindposes = Copy(value); }

        public int subMeshCount
        {
            get => _triangles.Length;
            set
            {
                int old = _triangles.Length;
                Array.Resize(ref _triangles, value);
                for (int i = old; i < value; i++)
                {
                    _triangles[i] = new int[0];
                }
            }
        }

        public void SetTriangles(int[] triangles, int submesh)
        {
            if (triangles.Length % 3 != 0 || Array.Exists(triangles, i => i < 0 || i >= _vertices.Length))
            {
                throw new ArgumentException($"Mesh '{name}': triangle indices must come in threes and reference existing vertices.");
            }
            _triangles[submesh] = Copy(triangles);
        }

        public int[] GetTriangles(int submesh) => Copy(_triangles[submesh]);

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0)
            {
                bounds = new Bounds();
                return;
            }
            Vector3 min = _vertices[0], max = _vertices[0];
            foreach (Vector3 v in _vertices)
            {
                min = new Vector3(Math.Min(min.x, v.x), Math.Min(min.y, v.y), Math.Min(min.z, v.z));
                max = new Vector3(Math.Max(max.x, v.x), Math.Max(max.y, v.y), Math.Max(max.z, v.z));
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        private static T[] Copy<T>(T[] array) => array == null ? null : (T[])array.Clone();
    }

    public partial struct Bounds
    {
        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            this.size = size;
        }

        public Vector3 center { get; set; }
        public Vector3 size { get; set; }
    }

    public partial class Material : Object
    {
        public readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        public readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        public readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        private readonly HashSet<string> _keywords = new HashSet<string>();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            colors = new Dictionary<string, Color>(source.colors);
            floats = new Dictionary<string, float>(source.floats);
            textures = new Dictionary<string, Texture>(source.textures);
            _keywords = new HashSet<string>(source._keywords);
        }

        public Shader shader { get; set; }

        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        public void SetColor(string property, Color value) => colors[property] = value;

        public Color GetColor(string property) => colors.TryGetValue(property, out Color c) ? c : new Color(0f, 0f, 0f, 0f);

        public void SetFloat(string property, float value) => floats[property] = value;

        public void SetTexture(string property, Texture value) => textures[property] = value;

        public void EnableKeyword(string keyword) => _keywords.Add(keyword);

        public bool HasProperty(string property)
        {
            // Unity answers from the shader's declared properties; this stub only knows properties
            // that were set on this material, so a fresh material reports none.
            return colors.ContainsKey(property) || floats.ContainsKey(property) || textures.ContainsKey(property);
        }
    }

    public partial class MaterialPropertyBlock
    {
        public readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        public readonly Dictionary<string, float> floats = new Dictionary<string, float>();

        public void SetColor(string property, Color value) => colors[property] = value;

        public void SetFloat(string property, float value) => floats[property] = value;

        public void Clear()
        {
            colors.Clear();
            floats.Clear();
        }

        internal void CopyTo(MaterialPropertyBlock dest)
        {
            dest.Clear();
            foreach (var pair in colors)
            {
                dest.colors[pair.Key] = pair.Value;
            }
            foreach (var pair in floats)
            {
                dest.floats[pair.Key] = pair.Value;
            }
        }
    }

    public partial class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Known = new Dictionary<string, Shader>();

        /// <summary>The shader of that name, made on first request (any name resolves).</summary>
        public static Shader Find(string name)
        {
            // Unity returns null for a shader name it cannot find; this stub never does.
            if (!Known.TryGetValue(name, out Shader shader) || shader == null)
            {
                shader = new Shader { name = name };
                Known[name] = shader;
            }
            return shader;
        }
    }

    public partial class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;
    }

    public partial class Texture2D : Texture
    {
        private static Texture2D _white;
        private Color32[] _pixels;
        private bool _readable = true;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear = false)
        {
            this.width = width;
            this.height = height;
            // The format, mip chain and linear flags are ignored and pixels are always kept as
            // Color32, whereas in Unity the format decides how the texture is stored.
            _pixels = new Color32[width * height];
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (_white == null)
                {
                    _white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                    Array.Fill(_white._pixels, new Color32(255, 255, 255, 255));
                }
                return _white;
            }
        }

        /// <summary>Decodes PNG/JPG bytes and takes the image's size; rows are stored bottom-up.</summary>
        public bool LoadImage(byte[] data)
        {
            ImageResult image;
            try
            {
                image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }
            width = image.Width;
            height = image.Height;
            _pixels = new Color32[width * height];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int i = ((height - 1 - y) * width + x) * 4;
                    _pixels[y * width + x] = new Color32(image.Data[i], image.Data[i + 1], image.Data[i + 2], image.Data[i + 3]);
                }
            }
            _readable = true;
            return true;
        }

        public Color32[] GetPixels32()
        {
            CheckReadable(_pixels.Length);
            return (Color32[])_pixels.Clone();
        }

        public void SetPixels(Color[] colors)
        {
            CheckReadable(colors.Length);
            for (int i = 0; i < colors.Length; i++)
            {
                _pixels[i] = colors[i];
            }
        }

        public void SetPixels32(Color32[] colors)
        {
            CheckReadable(colors.Length);
            Array.Copy(colors, _pixels, colors.Length);
        }

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            _readable &= !makeNoLongerReadable;
        }

        private void CheckReadable(int count)
        {
            if (!_readable)
            {
                // Unity throws UnityException for an unreadable texture, not
                // InvalidOperationException, so a handler written for one will not catch the
                // other.
                throw new InvalidOperationException($"Texture '{name}' is not readable.");
            }
            if (count != _pixels.Length)
            {
                throw new ArgumentException($"Texture '{name}' has {_pixels.Length} pixels, not {count}.");
            }
        }
    }

    public partial class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            // The pivot argument is dropped, while a Unity sprite keeps it in its pivot property.
            return new Sprite { texture = texture, rect = rect };
        }
    }

    public partial class Light : Behaviour
    {
        public LightType type { get; set; }
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
    }

    public partial class ParticleSystem : Component
    {
        private MinMaxGradient _startColor = new MinMaxGradient(Color.white);
        private bool _colorOverLifetimeEnabled;
        private MinMaxGradient _colorOverLifetime = new MinMaxGradient(new Gradient());

        public MainModule main => new MainModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);

        public partial struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color colorMin;
            public Color colorMax;
            public Gradient gradientMin;
            public Gradient gradientMax;

            public MinMaxGradient(Color color) : this()
            {
                mode = ParticleSystemGradientMode.Color;
                colorMax = color;
            }

            public MinMaxGradient(Color min, Color max) : this()
            {
                mode = ParticleSystemGradientMode.TwoColors;
                colorMin = min;
                colorMax = max;
            }

            public MinMaxGradient(Gradient gradient) : this()
            {
                mode = ParticleSystemGradientMode.Gradient;
                gradientMax = gradient;
            }

            public MinMaxGradient(Gradient min, Gradient max) : this()
            {
                mode = ParticleSystemGradientMode.TwoGradients;
                gradientMin = min;
                gradientMax = max;
            }

            public Color color { get => colorMax; set => colorMax = value; }
            public Gradient gradient { get => gradientMax; set => gradientMax = value; }
        }

        public struct MainModule
        {
            private readonly ParticleSystem _system;

            internal MainModule(ParticleSystem system)
            {
                _system = system;
            }

            public MinMaxGradient startColor
            {
                get => _system._startColor;
                set => _system._startColor = value;
            }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem _system;

            internal ColorOverLifetimeModule(ParticleSystem system)
            {
                _system = system;
            }

            public bool enabled
            {
                get => _system._colorOverLifetimeEnabled;
                set => _system._colorOverLifetimeEnabled = value;
            }

            public MinMaxGradient color
            {
                get => _system._colorOverLifetime;
                set => _system._colorOverLifetime = value;
            }
        }
    }

    public partial class Gradient
    {
        public GradientMode mode { get; set; }
        /// <summary>
        /// Unity lets colorKeys and alphaKeys be assigned directly; here they change only through
        /// SetKeys.
        /// </summary>
        public GradientColorKey[] colorKeys { get; private set; } = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        public GradientAlphaKey[] alphaKeys { get; private set; } = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = (GradientColorKey[])colorKeys.Clone();
            this.alphaKeys = (GradientAlphaKey[])alphaKeys.Clone();
        }
    }

    public partial struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time)
        {
            color = col;
            this.time = time;
        }
    }

    public partial struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }

    public partial class Animator : Behaviour
    {
    }

    public partial class Camera : Behaviour
    {
        /// <summary>The first enabled camera on an active object tagged MainCamera.</summary>
        public static Camera main => EngineLoop.allObjects
            .Where(g => g.activeInHierarchy && g.tag == "MainCamera")
            .Select(g => g.GetComponent<Camera>())
            .FirstOrDefault(c => c != null && c.enabled);
    }

    public partial struct BoneWeight
    {
        public int boneIndex0;
        public int boneIndex1;
        public int boneIndex2;
        public int boneIndex3;
        public float weight0;
        public float weight1;
        public float weight2;
        public float weight3;
    }

    public enum GradientMode
    {
        Blend,
    }

    /// <summary>
    /// Unity numbers LightType with Spot as 0 and Point as 2, so Point has a different number here
    /// and is the default of Light.type.
    /// </summary>
    public enum LightType
    {
        Point,
    }

    /// <summary>
    /// In Unity RGBA32 has the value 4, not 0.
    /// </summary>
    public enum TextureFormat
    {
        RGBA32,
    }

    /// <summary>
    /// Unity's FilterMode starts with Point = 0, then Bilinear = 1 and Trilinear = 2; here Bilinear
    /// is 0 and so is the default of Texture.filterMode.
    /// </summary>
    public enum FilterMode
    {
        Bilinear,
        Trilinear,
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp,
    }

    public enum ParticleSystemGradientMode
    {
        Color,
        Gradient,
        TwoColors,
        TwoGradients,
    }
}
