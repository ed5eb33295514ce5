// Stand-in for Unity's UnityEngine.GameObject (engine core), written for this project.
// A GameObject is in the scene unless its root is a prefab asset made by EngineHost.CreatePrefab.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> _components = new List<Component>();
        internal bool _asset;
        bool _activeSelf = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            AttachRaw(transform);
            EngineHost.Register(this);
        }

        public Transform transform { get; }
        public GameObject gameObject => this;
        /// <summary>
        /// Any string is accepted, unlike Unity, which throws when the tag is not defined in the
        /// project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }

        public bool activeSelf => _activeSelf;

        public bool activeInHierarchy => _activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        // Live: in the scene, not destroyed, active in the hierarchy; only live objects run scripts.
        internal bool IsLive => !_destroyed && activeInHierarchy && !transform.root.gameObject._asset;

        public void SetActive(bool value)
        {
            if (_activeSelf == value)
            {
                return;
            }
            bool wasLive = IsLive;
            _activeSelf = value;
            EngineHost.LiveChanged(this, wasLive);
        }

        internal void SetActiveRaw(bool value) => _activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            foreach (RequireComponent require in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                foreach (Type needed in new[] { require.m_Type0, require.m_Type1, require.m_Type2 })
                {
                    if (needed != null && GetComponent(needed) == null)
                    {
                        AddComponent(needed);
                    }
                }
            }
            Component component = AddComponentRaw(componentType);
            if (IsLive)
            {
                EngineHost.Activate(component);
            }
            return component;
        }

        internal Component AddComponentRaw(Type componentType)
        {
            var component = (Component)Activator.CreateInstance(componentType, true);
            AttachRaw(component);
            return component;
        }

        void AttachRaw(Component component)
        {
            component._gameObject = this;
            _components.Add(component);
            EngineHost.Register(component);
        }

        /// <summary>
        /// Any T is accepted, and a type that no component matches gives default, unlike Unity,
        /// which throws ArgumentException when T is neither a Component nor an interface.
        /// </summary>
        public T GetComponent<T>()
        {
            foreach (Component c in _components)
            {
                if (c is T found)
                {
                    return found;
                }
            }
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in _components)
            {
                if (type.IsInstanceOfType(c))
                {
                    return c;
                }
            }
            return null;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found, true);
            return found.Count > 0 ? found[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found, false);
            return found.ToArray();
        }

        // Depth first, the object itself first, as Unity searches.
        static bool Collect<T>(GameObject go, bool includeInactive, List<T> found, bool firstOnly)
        {
            if (!includeInactive && !go.activeInHierarchy)
            {
                return false;
            }
            foreach (Component c in go._components)
            {
                if (c is T t)
                {
                    found.Add(t);
                    if (firstOnly)
                    {
                        return true;
                    }
                }
            }
            foreach (Transform child in go.transform._children)
            {
                if (Collect(child.gameObject, includeInactive, found, firstOnly))
                {
                    return true;
                }
            }
            return false;
        }

        // The first active scene object of that name.
        public static GameObject Find(string name)
        {
            // The name is compared whole against each object's name, so a "/" path never walks the
            // hierarchy as it does in Unity and matches only an object named with that exact
            // string.
            foreach (GameObject root in EngineHost.Scene)
            {
                GameObject found = FindIn(root, name);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        static GameObject FindIn(GameObject go, string name)
        {
            if (!go._activeSelf)
            {
                return null;
            }
            if (go.name == name)
            {
                return go;
            }
            foreach (Transform child in go.transform._children)
            {
                GameObject found = FindIn(child.gameObject, name);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }
    }
}
