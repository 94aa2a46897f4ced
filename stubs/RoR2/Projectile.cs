// Stand-in for the game (RoR2.Projectile): the plug-in only imports this namespace.
namespace RoR2.Projectile
{
    // A namespace reaches the plug-in only through a type in it.
    public static class ProjectileController
    {
    }
}
