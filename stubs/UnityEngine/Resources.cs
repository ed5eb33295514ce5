// Stand-in for Unity's UnityEngine.Resources (engine core), written for this project: loads what the
// Player registered with EngineHost.RegisterResource.
namespace UnityEngine
{
    public static class Resources
    {
        public static Object Load(string path) => EngineHost.LoadResource(path);

        public static T Load<T>(string path) where T : Object => EngineHost.LoadResource(path) as T;
    }
}
