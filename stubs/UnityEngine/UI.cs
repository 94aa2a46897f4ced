// Stand-in for Unity UI: only what the plug-in and the start reach.
namespace UnityEngine.UI
{
    public partial class Graphic : UnityEngine.Behaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
    }

    public partial class Image : Graphic
    {
        public Sprite sprite { get; set; }
    }
}
