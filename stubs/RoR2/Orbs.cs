// Stand-in for the game (RoR2.Orbs): only what the plug-in and the start reach.
namespace RoR2.Orbs
{
    public partial class Orb
    {
    }
}
