// Stand-in for the Addressables resource manager types: IResourceLocation, ResourceLocationBase, IResourceLocator,
// ResourceLocationMap and AsyncOperationHandle<T> (UnityEngine.ResourceManagement.*,
// UnityEngine.AddressableAssets.ResourceLocators), written for this project.
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine.ResourceManagement.ResourceLocations;

namespace UnityEngine.ResourceManagement.ResourceLocations
{
    public interface IResourceLocation
    {
        // Where the resource is fetched from (an address of the catalog or a bundle).
        string InternalId { get; }
        string PrimaryKey { get; }
    }

    internal class ResourceLocationBase : IResourceLocation
    {
        public ResourceLocationBase(string primaryKey, string internalId)
        {
            PrimaryKey = primaryKey;
            InternalId = internalId;
        }

        public string InternalId { get; }
        public string PrimaryKey { get; }
    }
}

namespace UnityEngine.AddressableAssets.ResourceLocators
{
    public interface IResourceLocator
    {
        IEnumerable<object> Keys { get; }
    }

    // A loaded catalog: each key's location.
    internal class ResourceLocationMap : IResourceLocator
    {
        internal readonly Dictionary<string, IResourceLocation> Locations = new Dictionary<string, IResourceLocation>();

        public IEnumerable<object> Keys => Locations.Keys;
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public struct AsyncOperationHandle<TObject>
    {
        public Task<TObject> Task { get; }

        internal AsyncOperationHandle(Task<TObject> task)
        {
            Task = task;
        }
    }
}
