// Stand-in for the game (RoR2.Networking): only what the plug-in and the start reach.
namespace RoR2.Networking
{
    public partial class NetworkManagerSystem
    {
    }
}
