// Stand-in for Unity Addressables: only what the plug-in and the start reach.
namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus
    {
        None,
        Succeeded,
        Failed
    }

    /// <summary>A load that completes at once.</summary>
    public partial struct AsyncOperationHandle<T>
    {
        public AsyncOperationHandle(T result, bool succeeded)
        {
            Result = result;
            Status = succeeded ? AsyncOperationStatus.Succeeded : AsyncOperationStatus.Failed;
        }

        public T Result { get; }

        public AsyncOperationStatus Status { get; }

        public T WaitForCompletion() => Result;
    }
}

namespace UnityEngine.ResourceManagement.ResourceLocations
{
    public interface IResourceLocation
    {
        string PrimaryKey { get; }
    }
}
