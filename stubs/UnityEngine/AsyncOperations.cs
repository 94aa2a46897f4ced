// Stand-in for Unity Addressables: only what the plug-in and the start reach.
namespace UnityEngine.ResourceManagement.AsyncOperations
{
    /// <summary>A load that completes at once.</summary>
    public partial struct AsyncOperationHandle<T>
    {
        public AsyncOperationHandle(T result)
        {
            Result = result;
        }

        public T Result { get; }

        public T WaitForCompletion() => Result;
    }
}

namespace UnityEngine.ResourceManagement.ResourceLocations
{
    public interface IResourceLocation
    {
    }
}
