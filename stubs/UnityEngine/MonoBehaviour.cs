// Stand-in for Unity's UnityEngine.MonoBehaviour, ScriptableObject and the coroutine types (engine core),
// written for this project. EngineHost finds the lifecycle methods by name and runs the coroutines each frame.
using System.Collections;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!");
                return null;
            }
            var coroutine = new Coroutine(this, routine);
            EngineHost.StartCoroutine(coroutine);
            return coroutine;
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public class YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour _owner;
        internal readonly IEnumerator _routine;
        internal object _waitFor;
        internal float _resumeAt;
        internal bool _done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            _owner = owner;
            _routine = routine;
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float _seconds;

        public WaitForSeconds(float seconds)
        {
            _seconds = seconds;
        }
    }

    // Done from any thread; coroutines that yield it resume on the first frame after.
    public class AsyncOperation : YieldInstruction
    {
        volatile bool _done;

        internal AsyncOperation()
        {
        }

        public bool isDone => _done;

        internal void Complete() => _done = true;
    }
}
