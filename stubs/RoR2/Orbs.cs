// Stand-in for the game (RoR2.Orbs): the plug-in only imports this namespace.
namespace RoR2.Orbs
{
    // A namespace reaches the plug-in only through a type in it.
    public static class Orb
    {
    }
}
