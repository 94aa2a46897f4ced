// Stand-in for the game (RoR2.Projectile): only what the plug-in and the start reach.
namespace RoR2.Projectile
{
    public partial class ProjectileController : UnityEngine.MonoBehaviour
    {
    }
}
