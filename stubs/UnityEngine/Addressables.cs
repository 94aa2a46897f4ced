// Stand-in for Unity Addressables: only what the plug-in and the start reach.
using System.Collections.Generic;
using RoR2;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;

namespace UnityEngine.AddressableAssets
{
    /// <summary>Loads the base game's assets by key; they are built by code (RoR2.BaseAssets).</summary>
    public static partial class Addressables
    {
        public static AsyncOperationHandle<IList<IResourceLocation>> LoadResourceLocationsAsync(object key, System.Type type = null)
        {
            var locations = new List<IResourceLocation>();
            if (BaseAssets.Find(key as string) != null)
                locations.Add(new Location());
            return new AsyncOperationHandle<IList<IResourceLocation>>(locations);
        }

        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key)
        {
            T asset = BaseAssets.Find(key as string) is T found ? found : default;
            return new AsyncOperationHandle<T>(asset);
        }

        // Frees what the handle holds: a location list is emptied, so it is not to be read after.
        public static void Release<T>(AsyncOperationHandle<T> handle)
        {
            (handle.Result as System.Collections.IList)?.Clear();
        }

        private sealed class Location : IResourceLocation
        {
        }
    }

    public partial class AssetReferenceGameObject
    {
        public AssetReferenceGameObject(string guid)
        {
            AssetGUID = guid;
        }

        public string AssetGUID { get; }
    }
}
