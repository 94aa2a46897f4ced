// Stand-in for the Unity engine: only what the plug-in and the start reach.
namespace UnityEngine
{
    public partial struct Vector2
    {
    }

    public partial struct Vector3
    {
    }

    public partial struct Vector4
    {
    }

    public partial struct Quaternion
    {
    }

    public partial struct Matrix4x4
    {
    }

    public partial struct Color
    {
    }

    public partial struct Color32
    {
    }

    public partial struct Ray
    {
    }

    public partial struct Rect
    {
    }

    public partial struct Bounds
    {
    }

    public partial struct LayerMask
    {
    }

    public static partial class Mathf
    {
    }
}
