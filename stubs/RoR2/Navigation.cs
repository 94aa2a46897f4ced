// Stand-in for the game (RoR2.Navigation): the plug-in only imports this namespace.
namespace RoR2.Navigation
{
    // A namespace reaches the plug-in only through a type in it.
    public static class NodeGraph
    {
    }
}
