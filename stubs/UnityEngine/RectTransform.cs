// Stand-in for the Unity engine: only what the plug-in and the start reach.
namespace UnityEngine
{
    /// <summary>Layout values as set; the offsets are the rectangle's corners relative to its anchors.</summary>
    public partial class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 offsetMin
        {
            get => anchoredPosition - new Vector2(sizeDelta.x * pivot.x, sizeDelta.y * pivot.y);
            set
            {
                Vector2 shift = value - offsetMin;
                sizeDelta -= shift;
                anchoredPosition += new Vector2(shift.x * (1f - pivot.x), shift.y * (1f - pivot.y));
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + new Vector2(sizeDelta.x * (1f - pivot.x), sizeDelta.y * (1f - pivot.y));
            set
            {
                Vector2 shift = value - offsetMax;
                sizeDelta += shift;
                anchoredPosition += new Vector2(shift.x * pivot.x, shift.y * pivot.y);
            }
        }
    }
}
