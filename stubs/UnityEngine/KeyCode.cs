// Stand-in for Unity's UnityEngine.KeyCode (engine core), written for this project.
namespace UnityEngine
{
    public enum KeyCode
    {
        Return = 13
    }
}
