// Stand-in for TextMeshPro: only what the plug-in and the start reach.
namespace TMPro
{
    public partial class TextMeshProUGUI : UnityEngine.UI.Graphic
    {
        /// <summary>
        /// Only stored in this stub; TextMeshPro also rebuilds its text mesh.
        /// </summary>
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public UnityEngine.Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; }
        public FontStyles fontStyle { get; set; }
        public bool enableWordWrapping { get; set; } = true;
    }

    public partial class TMP_FontAsset : UnityEngine.ScriptableObject
    {
    }

    public enum TextAlignmentOptions
    {
        Center = 514,
    }

    public enum FontStyles
    {
        Bold = 1,
    }
}
