// Stand-in for Unity's UnityEngine.Object (engine core), written for this project.
// A destroyed Object compares equal to null, as in Unity; Destroy takes effect at the frame's end.
using System.Threading;

namespace UnityEngine
{
    public class Object
    {
        static int _nextId;
        readonly int _id = Interlocked.Increment(ref _nextId);
        string _name = "";
        internal bool _destroyed;

        public string name
        {
            // Unity throws MissingReferenceException when the name of a destroyed object is read.
            // This stub still returns the name after Destroy has taken effect.
            get => this is Component c ? c.gameObject.name : _name;
            set
            {
                if (this is Component c)
                {
                    c.gameObject.name = value;
                }
                else
                {
                    _name = value;
                }
            }
        }

        public int GetInstanceID() => _id;

        public static T Instantiate<T>(T original) where T : Object =>
            (T)Cloner.Clone(original, null, false, default, default);

        public static T Instantiate<T>(T original, Transform parent) where T : Object =>
            (T)Cloner.Clone(original, parent, false, default, default);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Cloner.Clone(original, null, true, position, rotation);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
            (T)Cloner.Clone(original, parent, true, position, rotation);

        public static void Destroy(Object obj)
        {
            if (obj is not null && !obj._destroyed)
            {
                EngineHost.ScheduleDestroy(obj);
            }
        }

        static bool IsAlive(Object o) => !o._destroyed;

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = x is null, yNull = y is null;
            if (xNull && yNull)
            {
                return true;
            }
            if (yNull)
            {
                return !IsAlive(x);
            }
            if (xNull)
            {
                return !IsAlive(y);
            }
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public static implicit operator bool(Object exists) => exists != null;

        public override bool Equals(object other) => other is Object o ? this == o : other is null && this == null;
        public override int GetHashCode() => _id;
        public override string ToString() => $"{name} ({GetType().FullName})";
    }
}
