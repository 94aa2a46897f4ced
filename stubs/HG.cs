// Stand-in for the game's HG utility library: the plug-in only imports this namespace.
namespace HG
{
    // A namespace reaches the plug-in only through a type in it.
    public static class ArrayUtils
    {
    }
}
