// Stand-in for the game (RoR2.Navigation): only what the plug-in and the start reach.
namespace RoR2.Navigation
{
    public partial class NodeGraph
    {
    }
}
