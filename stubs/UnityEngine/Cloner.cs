// Object.Instantiate's work (engine core), written for this project: clones a GameObject tree with its
// components and their serialized field values, remapping references into the cloned tree.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    static class Cloner
    {
        internal static Object Clone(Object original, Transform parent, bool setPose, Vector3 position, Quaternion rotation)
        {
            if (original is null)
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source is null)
            {
                // Unity can also clone a ScriptableObject or another Object on its own, but this
                // stub throws for anything that is not a GameObject or a Component.
                throw new NotSupportedException("Instantiate clones GameObjects and Components only.");
            }
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject clone = CloneTree(source, map);
            clone.name = source.name + "(Clone)";
            if (parent is null)
            {
                clone.transform.localPosition = source.transform.position;
                clone.transform.localRotation = source.transform.rotation;
            }
            clone.transform.SetParentRaw(parent);
            if (setPose)
            {
                clone.transform.position = position;
                clone.transform.rotation = rotation;
            }
            foreach (KeyValuePair<Object, Object> pair in map)
            {
                if (pair.Key is Component from && from is not Transform)
                {
                    CopyFields(from, (Component)pair.Value, map);
                }
            }
            EngineHost.ActivateTree(clone);
            return map[original];
        }

        static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name) { tag = source.tag, layer = source.layer };
            go.SetActiveRaw(source.activeSelf);
            map[source] = go;
            map[source.transform] = go.transform;
            go.transform.localPosition = source.transform.localPosition;
            go.transform.localRotation = source.transform.localRotation;
            go.transform.localScale = source.transform.localScale;
            foreach (Component c in source._components)
            {
                if (c is not Transform)
                {
                    map[c] = go.AddComponentRaw(c.GetType());
                }
            }
            foreach (Transform child in source.transform._children)
            {
                CloneTree(child.gameObject, map).transform.SetParentRaw(go.transform);
            }
            return go;
        }

        static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != typeof(Component); t = t.BaseType)
            {
                foreach (FieldInfo field in SerializedFields(t))
                {
                    if (TryCopy(field.GetValue(from), field.FieldType, map, out object value))
                    {
                        field.SetValue(to, value);
                    }
                }
            }
        }

        // Unity's serialized fields: public or [SerializeField], not static, readonly, const or [NonSerialized].
        internal static IEnumerable<FieldInfo> SerializedFields(Type declaringType)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            foreach (FieldInfo field in declaringType.GetFields(flags))
            {
                if (!field.IsInitOnly && !field.IsDefined(typeof(NonSerializedAttribute), false) && (field.IsPublic || field.IsDefined(typeof(SerializeField), false)))
                {
                    yield return field;
                }
            }
        }

        // A [Serializable] class or struct of the game or the engine (not the runtime's own collections).
        internal static bool IsCustomSerializable(Type t) =>
            !t.IsPrimitive && !t.IsEnum && !t.IsAbstract && t.IsDefined(typeof(SerializableAttribute), false)
            && t.Assembly != typeof(object).Assembly && !typeof(Delegate).IsAssignableFrom(t);

        static bool TryCopy(object value, Type type, Dictionary<Object, Object> map, out object copy)
        {
            copy = value;
            // A struct is copied whole, so Object references inside it keep pointing at the
            // original tree, whereas Unity remaps them into the clone.
            if (value is null || value is string || type.IsValueType)
            {
                return true;
            }
            if (value is Object obj)
            {
                copy = Remap(obj, map);
                return true;
            }
            if (value is IList list && (type.IsArray || type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)))
            {
                IList items = type.IsArray
                    ? Array.CreateInstance(type.GetElementType(), list.Count)
                    : (IList)Activator.CreateInstance(type);
                for (int i = 0; i < list.Count; i++)
                {
                    object item = list[i] is Object o ? Remap(o, map) : list[i];
                    if (type.IsArray)
                    {
                        items[i] = item;
                    }
                    else
                    {
                        items.Add(item);
                    }
                }
                copy = items;
                return true;
            }
            // A [Serializable] class instance, whether in a field or as a list element, is shared
            // by reference with the original component, whereas Unity gives the clone its own
            // copy.
            return IsCustomSerializable(type);
        }

        static object Remap(Object obj, Dictionary<Object, Object> map) => map.TryGetValue(obj, out Object clone) ? clone : obj;
    }
}
