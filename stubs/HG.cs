// Stand-in for the game's HG utility library: only what the plug-in and the start reach.
namespace HG
{
    public static partial class ArrayUtils
    {
    }
}
