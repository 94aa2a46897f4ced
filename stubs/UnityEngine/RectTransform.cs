// Stand-in for the Unity engine: only what the plug-in and the start reach.
namespace UnityEngine
{
    public partial class RectTransform : Transform
    {
    }
}
