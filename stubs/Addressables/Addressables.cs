// Stand-in for Unity's Addressables (UnityEngine.AddressableAssets), written for this project. The catalog is
// JSON ({"locations":[{"key","internalId"}]}); a chunk is JSON ({"address"}) instantiated as a blank object
// named after its address. Every address is fetched through InternalIdTransformFunc; a failure is logged and
// its handle ends with no result, as Unity's does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        const string CatalogAddress = "https://dummy/addressables/catalog.json";
        static readonly List<IResourceLocator> locators = new List<IResourceLocator>();
        static readonly HashSet<GameObject> instances = new HashSet<GameObject>();
        static Task<IResourceLocator> initialization;

        // Turns a location into the address it is fetched from.
        public static Func<IResourceLocation, string> InternalIdTransformFunc { get; set; }

        // The catalogs loaded so far.
        public static IEnumerable<IResourceLocator> ResourceLocators => locators;

        // Loads the catalog once; a failed load is tried again on the next call.
        public static AsyncOperationHandle<IResourceLocator> InitializeAsync()
        {
            if (initialization == null || initialization.IsCompleted && initialization.Result == null)
            {
                initialization = LoadCatalog();
            }
            return new AsyncOperationHandle<IResourceLocator>(initialization);
        }

        static async Task<IResourceLocator> LoadCatalog()
        {
            using JsonDocument catalog = await Fetch(new ResourceLocationBase("catalog", CatalogAddress));
            if (catalog == null)
            {
                return null;
            }
            var locator = new ResourceLocationMap();
            foreach (JsonElement entry in catalog.RootElement.GetProperty("locations").EnumerateArray())
            {
                string key = entry.GetProperty("key").GetString();
                locator.Locations[key] = new ResourceLocationBase(key, entry.GetProperty("internalId").GetString());
            }
            locators.Add(locator);
            return locator;
        }

        public static AsyncOperationHandle<GameObject> InstantiateAsync(object key, Vector3 position, Quaternion rotation, Transform parent = null, bool trackHandle = true)
        {
            return new AsyncOperationHandle<GameObject>(Instantiate(key.ToString(), position, rotation, parent));
        }

        static async Task<GameObject> Instantiate(string key, Vector3 position, Quaternion rotation, Transform parent)
        {
            IResourceLocation location = locators.OfType<ResourceLocationMap>()
                .Select(l => l.Locations.GetValueOrDefault(key)).FirstOrDefault(l => l != null);
            if (location == null)
            {
                Debug.LogError($"Addressables: no location for key {key}");
                return null;
            }
            using JsonDocument chunk = await Fetch(location);
            if (chunk == null)
            {
                return null;
            }
            var instance = new GameObject(chunk.RootElement.GetProperty("address").GetString());
            instance.transform.SetParent(parent, false);
            instance.transform.position = position;
            instance.transform.rotation = rotation;
            instances.Add(instance);
            return instance;
        }

        // The JSON at the location's transformed address; null, after logging why, when it can't be had.
        static async Task<JsonDocument> Fetch(IResourceLocation location)
        {
            string url = InternalIdTransformFunc != null ? InternalIdTransformFunc(location) : location.InternalId;
            try
            {
                using var response = await UnityWebRequest.Http.GetAsync(url);
                response.EnsureSuccessStatusCode();
                return JsonDocument.Parse(await response.Content.ReadAsByteArrayAsync());
            }
            catch (Exception e)
            {
                Debug.LogError($"Addressables: unable to load {location.PrimaryKey} from {url}: {e.GetBaseException().Message}");
                return null;
            }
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
