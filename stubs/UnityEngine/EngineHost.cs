// The engine's own side for the Player (no Unity counterpart), written for this project: boot, the
// main-thread SynchronizationContext, runtime initializers, prefabs, resources and the frame loop
// with the scripts' lifecycle, as Unity orders it.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public static class EngineHost
    {
        static readonly List<GameObject> _objects = new List<GameObject>();
        static readonly List<Component> _components = new List<Component>();
        static readonly List<Coroutine> _coroutines = new List<Coroutine>();
        static readonly List<Object> _pendingDestroy = new List<Object>();
        static readonly Dictionary<string, Object> _resources = new Dictionary<string, Object>();
        static readonly Dictionary<(Type, string), MethodInfo> _methods = new Dictionary<(Type, string), MethodInfo>();
        static readonly List<string> _guiDrawn = new List<string>();
        static MainThreadContext _context;
        static int _mainThreadId = -1;

        // Actions the UI stand-in runs every frame after LateUpdate.
        public static readonly List<Action> LateFrameHooks = new List<Action>();

        public static bool QuitRequested { get; internal set; }

        // The live root GameObjects of the scene.
        public static IEnumerable<GameObject> Scene =>
            _objects.Where(g => !g._destroyed && g.transform.parent is null && !g._asset).ToList();

        // What OnGUI drew in the last frame, one line an item.
        public static IReadOnlyList<string> GuiDrawn => _guiDrawn;

        public static void Boot(string persistentDataPath, string version, int screenWidth, int screenHeight)
        {
            _objects.Clear();
            _components.Clear();
            _coroutines.Clear();
            _pendingDestroy.Clear();
            _resources.Clear();
            _guiDrawn.Clear();
            QuitRequested = false;
            Application._persistentDataPath = persistentDataPath;
            Application._version = version;
            Screen.width = screenWidth;
            Screen.height = screenHeight;
            Time.Reset();
            _mainThreadId = Environment.CurrentManagedThreadId;
            _context = new MainThreadContext();
            SynchronizationContext.SetSynchronizationContext(_context);
        }

        /// <summary>
        /// Every method marked with RuntimeInitializeOnLoadMethodAttribute runs at once, in the
        /// order GetTypes and GetMethods give, and its load type is ignored; Unity instead orders
        /// these calls by RuntimeInitializeLoadType, such as before or after the first scene loads.
        /// </summary>
        public static void RunRuntimeInitializers(Assembly asm)
        {
            const BindingFlags flags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            foreach (Type type in asm.GetTypes())
            {
                foreach (MethodInfo method in type.GetMethods(flags))
                {
                    if (method.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute), false))
                    {
                        Invoke(method, null);
                    }
                }
            }
        }

        // A prefab asset: outside the scene, runs no lifecycle, is not found by Find; Instantiate brings clones in.
        public static GameObject CreatePrefab(string name)
        {
            var prefab = new GameObject(name);
            prefab._asset = true;
            return prefab;
        }

        public static void RegisterResource(string path, Object obj) => _resources[path] = obj;

        internal static Object LoadResource(string path) => _resources.TryGetValue(path, out Object obj) ? obj : null;

        public static void Frame(float deltaTime)
        {
            Time.Advance(deltaTime);
            _context.RunPending();
            // Coroutines resume here, before Start and Update run, whereas Unity resumes
            // coroutines that yielded null or a finished WaitForSeconds after all Update calls of
            // the frame.
            RunCoroutines();
            Component[] all = _components.ToArray();
            foreach (Component c in all)
            {
                if (Runs(c) && !c._started)
                {
                    c._started = true;
                    Call(c, "Start");
                }
            }
            // Bodies step once a frame by the frame's own deltaTime, and FixedUpdate is never
            // called. Unity runs physics and FixedUpdate on a fixed timestep, which can run zero
            // or several times in one frame.
            foreach (Rigidbody body in Live<Rigidbody>())
            {
                body.Step(deltaTime);
            }
            CallStarted(all, "Update");
            // Animation: each playing Animator steps its states, then the scripts beside it get OnAnimatorMove.
            foreach (Component c in all)
            {
                if (c is Animator animator && Runs(animator) && animator.runtimeAnimatorController != null)
                {
                    animator.Tick(deltaTime);
                    CallStarted(animator.gameObject._components.ToArray(), "OnAnimatorMove");
                }
            }
            CallStarted(all, "LateUpdate");
            foreach (Action hook in LateFrameHooks.ToArray())
            {
                try
                {
                    hook();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
            _guiDrawn.Clear();
            // OnGUI runs once a frame here, while Unity calls it several times a frame, once for
            // each layout, repaint and input event.
            CallStarted(all, "OnGUI");
            ProcessDestroys();
        }

        internal static bool IsMainThread => Environment.CurrentManagedThreadId == _mainThreadId;

        // Runs the action on the main thread: now if already there, else with the next frame.
        internal static void RunOnMainThread(Action action)
        {
            if (_context is null || IsMainThread)
            {
                action();
            }
            else
            {
                _context.Post(_ => action(), null);
            }
        }

        internal static void GuiDraw(string line) => _guiDrawn.Add(line);

        internal static void Register(GameObject go) => _objects.Add(go);
        internal static void Register(Component c) => _components.Add(c);

        // The live, enabled components of a type, in creation order.
        internal static IEnumerable<T> Live<T>() where T : Component =>
            _components.OfType<T>().Where(Runs).ToList();

        static bool Runs(Component c) => !c._destroyed && c._awoken && c.IsEnabled && c._gameObject.IsLive;

        static void CallStarted(Component[] components, string method)
        {
            foreach (Component c in components)
            {
                if (c._started && Runs(c))
                {
                    Call(c, method);
                }
            }
        }

        // ---- lifecycle ----

        internal static void Activate(Component c)
        {
            if (c._destroyed)
            {
                return;
            }
            if (!c._awoken)
            {
                c._awoken = true;
                Call(c, "Awake");
            }
            if (!c._destroyed && c.IsEnabled && !c._enableCalled && c._gameObject.IsLive)
            {
                c._enableCalled = true;
                Call(c, "OnEnable");
            }
        }

        static void Deactivate(Component c)
        {
            if (c._enableCalled)
            {
                c._enableCalled = false;
                Call(c, "OnDisable");
            }
        }

        internal static void EnabledChanged(Behaviour b)
        {
            if (!b.enabled)
            {
                Deactivate(b);
            }
            else if (b._gameObject.IsLive)
            {
                Activate(b);
            }
        }

        // Called after SetActive or SetParent: runs Awake/OnEnable or OnDisable where liveness changed.
        internal static void LiveChanged(GameObject go, bool wasLive)
        {
            bool live = go.IsLive;
            if (live && !wasLive)
            {
                ActivateTree(go);
            }
            else if (!live && wasLive)
            {
                DeactivateTree(go);
            }
        }

        internal static void ActivateTree(GameObject go)
        {
            if (!go.IsLive)
            {
                return;
            }
            foreach (Component c in go._components.ToArray())
            {
                Activate(c);
            }
            foreach (Transform child in go.transform._children.ToArray())
            {
                ActivateTree(child.gameObject);
            }
        }

        static void DeactivateTree(GameObject go)
        {
            foreach (Component c in go._components.ToArray())
            {
                Deactivate(c);
            }
            // Unity stops the coroutines of a deactivated object.
            foreach (Coroutine co in _coroutines)
            {
                if (ReferenceEquals(co._owner._gameObject, go))
                {
                    co._done = true;
                }
            }
            foreach (Transform child in go.transform._children.ToArray())
            {
                DeactivateTree(child.gameObject);
            }
        }

        internal static void ScheduleDestroy(Object obj)
        {
            if (!_pendingDestroy.Contains(obj))
            {
                _pendingDestroy.Add(obj);
            }
        }

        static void ProcessDestroys()
        {
            while (_pendingDestroy.Count > 0)
            {
                Object[] batch = _pendingDestroy.ToArray();
                _pendingDestroy.Clear();
                foreach (Object obj in batch)
                {
                    if (obj._destroyed)
                    {
                        continue;
                    }
                    if (obj is GameObject go)
                    {
                        DestroyTree(go);
                    }
                    else if (obj is Component c)
                    {
                        DestroyComponents(new[] { c });
                        c._gameObject._components.Remove(c);
                    }
                    else
                    {
                        obj._destroyed = true;
                    }
                }
            }
            _components.RemoveAll(c => c._destroyed);
            _objects.RemoveAll(g => g._destroyed);
        }

        static void DestroyTree(GameObject root)
        {
            var tree = new List<GameObject>();
            void Walk(GameObject g)
            {
                tree.Add(g);
                foreach (Transform child in g.transform._children)
                {
                    Walk(child.gameObject);
                }
            }
            Walk(root);
            DestroyComponents(tree.SelectMany(g => g._components).ToArray());
            root.transform.SetParentRaw(null);
            foreach (GameObject g in tree)
            {
                g._destroyed = true;
            }
        }

        // OnDisable for all first, then OnDestroy for those that woke, as Unity does.
        static void DestroyComponents(Component[] components)
        {
            foreach (Component c in components)
            {
                Deactivate(c);
            }
            foreach (Component c in components)
            {
                if (c._awoken)
                {
                    Call(c, "OnDestroy");
                }
                c._destroyed = true;
            }
        }

        // ---- coroutines ----

        internal static void StartCoroutine(Coroutine co)
        {
            _coroutines.Add(co);
            Step(co);
        }

        static void RunCoroutines()
        {
            foreach (Coroutine co in _coroutines.ToArray())
            {
                if (co._done)
                {
                    continue;
                }
                if (co._owner._destroyed || !co._owner._gameObject.IsLive)
                {
                    co._done = true;
                    continue;
                }
                bool ready = co._waitFor switch
                {
                    WaitForSeconds => Time.time >= co._resumeAt,
                    AsyncOperation op => op.isDone,
                    Coroutine inner => inner._done,
                    _ => true
                };
                if (ready)
                {
                    Step(co);
                }
            }
            _coroutines.RemoveAll(c => c._done);
        }

        static void Step(Coroutine co)
        {
            object current;
            try
            {
                if (!co._routine.MoveNext())
                {
                    co._done = true;
                    return;
                }
                current = co._routine.Current;
            }
            catch (Exception e)
            {
                co._done = true;
                Debug.LogException(e);
                return;
            }
            if (current is IEnumerator nested)
            {
                current = co._owner.StartCoroutine(nested);
            }
            if (current is WaitForSeconds wait)
            {
                co._resumeAt = Time.time + wait._seconds;
            }
            co._waitFor = current;
        }

        // ---- calls by name ----

        static void Call(Component c, string name)
        {
            Type type = c.GetType();
            if (!_methods.TryGetValue((type, name), out MethodInfo method))
            {
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                for (Type t = type; t != typeof(Component) && method is null; t = t.BaseType)
                {
                    method = t.GetMethods(flags).FirstOrDefault(m => m.Name == name && m.GetParameters().Length == 0 && !m.IsGenericMethod);
                }
                _methods[(type, name)] = method;
            }
            // A lifecycle method that returns IEnumerator (such as Start) runs as a coroutine.
            if (method != null && Invoke(method, c) is IEnumerator routine && c is MonoBehaviour mb)
            {
                // Awake, Update or OnGUI that return IEnumerator also start a coroutine here,
                // while Unity runs Start as a coroutine but not Awake or Update.
                mb.StartCoroutine(routine);
            }
        }

        static object Invoke(MethodInfo method, object target)
        {
            try
            {
                return method.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
                return null;
            }
        }

        // Unity's main-thread context: what is posted runs on the main thread at the start of the next frame.
        sealed class MainThreadContext : SynchronizationContext
        {
            readonly ConcurrentQueue<(SendOrPostCallback, object)> _queue = new ConcurrentQueue<(SendOrPostCallback, object)>();

            public override void Post(SendOrPostCallback d, object state) => _queue.Enqueue((d, state));

            public override void Send(SendOrPostCallback d, object state)
            {
                if (IsMainThread)
                {
                    d(state);
                    return;
                }
                using var done = new ManualResetEventSlim();
                Post(s =>
                {
                    try
                    {
                        d(s);
                    }
                    finally
                    {
                        done.Set();
                    }
                }, state);
                done.Wait();
            }

            public override SynchronizationContext CreateCopy() => this;

            // Only what was queued before this frame, so that a Task.Yield loop gets one turn a frame.
            internal void RunPending()
            {
                for (int n = _queue.Count; n > 0 && _queue.TryDequeue(out var item); n--)
                {
                    try
                    {
                        item.Item1(item.Item2);
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }
            }
        }
    }
}
