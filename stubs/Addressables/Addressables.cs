// Stand-in for Unity's Addressables (UnityEngine.AddressableAssets), written for this project.
// Fetching the catalog and instantiating its chunks belong to a later issue.
using System;
using System.Collections.Generic;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        static readonly List<IResourceLocator> locators = new List<IResourceLocator>();
        static readonly HashSet<GameObject> instances = new HashSet<GameObject>();

        // Turns a location into the address it is fetched from.
        public static Func<IResourceLocation, string> InternalIdTransformFunc { get; set; }

        // The catalogs loaded so far.
        public static IEnumerable<IResourceLocator> ResourceLocators => locators;

        public static AsyncOperationHandle<IResourceLocator> InitializeAsync()
        {
            throw new NotSupportedException();
        }

        public static AsyncOperationHandle<GameObject> InstantiateAsync(object key, Vector3 position, Quaternion rotation, Transform parent = null, bool trackHandle = true)
        {
            throw new NotSupportedException();
        }

        // Destroys an instance made by InstantiateAsync; false for any other object.
        public static bool ReleaseInstance(GameObject instance)
        {
            if (!instances.Remove(instance))
            {
                return false;
            }
            Object.Destroy(instance);
            return true;
        }
    }
}
