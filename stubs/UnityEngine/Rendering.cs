// Stand-in for the Unity engine: only what the plug-in and the start reach.
namespace UnityEngine
{
    public partial class Renderer : Component
    {
    }

    public partial class MeshRenderer : Renderer
    {
    }

    public partial class SkinnedMeshRenderer : Renderer
    {
    }

    public partial class LineRenderer : Renderer
    {
    }

    public partial class ParticleSystemRenderer : Renderer
    {
    }

    public partial class MeshFilter : Component
    {
    }

    public partial class Mesh : Object
    {
    }

    public partial class Material : Object
    {
    }

    public partial class Shader : Object
    {
    }

    public partial class Texture : Object
    {
    }

    public partial class Texture2D : Texture
    {
    }

    public partial class Sprite : Object
    {
    }

    public partial class Light : Behaviour
    {
    }

    public partial class ParticleSystem : Component
    {
        public partial struct MinMaxGradient
        {
        }
    }

    public partial class Gradient
    {
    }

    public partial struct GradientColorKey
    {
    }

    public partial struct GradientAlphaKey
    {
    }

    public partial class MaterialPropertyBlock
    {
    }

    public partial class Animator : Behaviour
    {
    }

    public partial class Camera : Behaviour
    {
    }

    public partial struct BoneWeight
    {
    }

    public enum LightType
    {
    }

    public enum TextureFormat
    {
    }

    public enum FilterMode
    {
    }

    public enum TextureWrapMode
    {
    }

    public enum ParticleSystemGradientMode
    {
    }
}
