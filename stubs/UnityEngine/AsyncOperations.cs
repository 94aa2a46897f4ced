// Stand-in for Unity Addressables: only what the plug-in and the start reach.
namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public partial struct AsyncOperationHandle<T>
    {
    }
}
