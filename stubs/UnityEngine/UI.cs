// Stand-in for Unity UI: only what the plug-in and the start reach.
namespace UnityEngine.UI
{
    public partial class Graphic : UnityEngine.Behaviour
    {
    }

    public partial class Image : Graphic
    {
    }
}
