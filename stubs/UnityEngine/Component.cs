// Stand-in for Unity's UnityEngine.Component and Behaviour (engine core), written for this project.
namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject _gameObject;
        // Lifecycle bookkeeping kept by EngineHost.
        internal bool _awoken, _enableCalled, _started;

        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject.transform;
        public string tag
        {
            get => _gameObject.tag;
            set => _gameObject.tag = value;
        }

        // Whether the engine runs this component's Update and friends; Behaviour, Renderer and Collider can turn off.
        internal virtual bool IsEnabled => true;

        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public Component GetComponent(System.Type type) => _gameObject.GetComponent(type);
        public T GetComponentInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        [SerializeField] bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value)
                {
                    return;
                }
                _enabled = value;
                EngineHost.EnabledChanged(this);
            }
        }

        public bool isActiveAndEnabled => _enabled && _gameObject.activeInHierarchy;

        internal override bool IsEnabled => _enabled;
    }
}
