// Stand-in for the game (RoR2.SurvivorMannequins): only what the plug-in and the start reach.
namespace RoR2.SurvivorMannequins
{
    public partial class SurvivorMannequinSlotController : UnityEngine.MonoBehaviour
    {
    }
}
