// Stand-in for the Unity engine's rendering enums: only what the plug-in and the start reach.
namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off,
        On,
    }

    public enum IndexFormat
    {
        UInt16,
        UInt32,
    }
}
