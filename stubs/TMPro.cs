// Stand-in for TextMeshPro: only what the plug-in and the start reach.
namespace TMPro
{
    public partial class TextMeshProUGUI : UnityEngine.UI.Graphic
    {
    }

    public enum TextAlignmentOptions
    {
    }

    public enum FontStyles
    {
    }
}
