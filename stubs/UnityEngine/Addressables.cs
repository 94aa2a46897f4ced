// Stand-in for Unity Addressables: only what the plug-in and the start reach.
namespace UnityEngine.AddressableAssets
{
    public static partial class Addressables
    {
    }
}
