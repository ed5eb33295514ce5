// Stand-in for the Addressables resource manager types: IResourceLocation, IResourceLocator and
// AsyncOperationHandle<T> (UnityEngine.ResourceManagement.*, UnityEngine.AddressableAssets.ResourceLocators),
// written for this project.
using System.Collections.Generic;
using System.Threading.Tasks;

namespace UnityEngine.ResourceManagement.ResourceLocations
{
    public interface IResourceLocation
    {
        // Where the resource is fetched from (an address of the catalog or a bundle).
        string InternalId { get; }
    }
}

namespace UnityEngine.AddressableAssets.ResourceLocators
{
    public interface IResourceLocator
    {
        IEnumerable<object> Keys { get; }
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
