// Stand-in for the game (RoR2.UI): only what the plug-in and the start reach.
namespace RoR2.UI
{
    public partial class HUD : UnityEngine.MonoBehaviour
    {
    }
}
