// Stand-in for Unity's UnityEngine.JsonUtility (engine core), written for this project on System.Text.Json.
// Unity's rules: public and [SerializeField] fields of [Serializable] types, lists and arrays, nested
// serializable classes and structs, enums as numbers; unknown keys are ignored and missing keys keep defaults.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace UnityEngine
{
    public static class JsonUtility
    {
        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrEmpty(json))
            {
                return default;
            }
            JsonDocument doc;
            try
            {
                doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            }
            catch (JsonException e)
            {
                throw new ArgumentException("JSON parse error: " + e.Message, e);
            }
            using (doc)
            {
                if (doc.RootElement.ValueKind != JsonValueKind.Object)
                {
                    throw new ArgumentException("JSON must represent an object type.");
                }
                // Unlike Unity, whose FromJson throws for a MonoBehaviour or ScriptableObject type
                // because those must go through FromJsonOverwrite, this stub builds such a type
                // like any other class.
                return (T)ReadObject(doc.RootElement, typeof(T), null);
            }
        }

        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj is null)
            {
                return "";
            }
            var options = new JsonWriterOptions
            {
                Indented = prettyPrint,
                IndentSize = 4,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            };
            using var stream = new MemoryStream();
            using (var writer = new Utf8JsonWriter(stream, options))
            {
                WriteObject(writer, obj);
            }
            return Encoding.UTF8.GetString(stream.ToArray());
        }

        // ---- reading ----

        static object ReadObject(JsonElement element, Type type, object existing)
        {
            object target = existing ?? Create(type);
            foreach (FieldInfo field in Fields(type))
            {
                if (element.TryGetProperty(field.Name, out JsonElement value)
                    && TryRead(value, field.FieldType, field.GetValue(target), out object read))
                {
                    field.SetValue(target, read);
                }
            }
            return target;
        }

        static bool TryRead(JsonElement e, Type type, object existing, out object value)
        {
            value = null;
            switch (e.ValueKind)
            {
                case JsonValueKind.String when type == typeof(string):
                    value = e.GetString();
                    return true;
                case JsonValueKind.Null when type == typeof(string):
                    return true;
                case JsonValueKind.True or JsonValueKind.False when type == typeof(bool):
                    value = e.GetBoolean();
                    return true;
                case JsonValueKind.Number when type.IsEnum:
                    value = Enum.ToObject(type, e.TryGetInt64(out long l) ? l : (long)e.GetDouble());
                    return true;
                case JsonValueKind.Number when type.IsPrimitive && type != typeof(bool) && type != typeof(char):
                    value = type == typeof(float) || type == typeof(double)
                        ? Convert.ChangeType(e.GetDouble(), type)
                        : Convert.ChangeType(e.TryGetInt64(out long n) ? n : (long)e.GetDouble(), type);
                    return true;
                case JsonValueKind.Array when ElementType(type) is Type item:
                    var items = new List<object>();
                    foreach (JsonElement child in e.EnumerateArray())
                    {
                        items.Add(TryRead(child, item, null, out object v) ? v : Default(item));
                    }
                    IList list = type.IsArray ? Array.CreateInstance(item, items.Count) : (IList)Activator.CreateInstance(type);
                    for (int i = 0; i < items.Count; i++)
                    {
                        if (type.IsArray)
                        {
                            list[i] = items[i];
                        }
                        else
                        {
                            list.Add(items[i]);
                        }
                    }
                    value = list;
                    return true;
                case JsonValueKind.Object when Cloner.IsCustomSerializable(type):
                    value = ReadObject(e, type, existing);
                    return true;
                default:
                    return false;
            }
        }

        // ---- writing ----

        static void WriteObject(Utf8JsonWriter w, object obj)
        {
            w.WriteStartObject();
            foreach (FieldInfo field in Fields(obj.GetType()))
            {
                if (Writable(field.FieldType))
                {
                    w.WritePropertyName(field.Name);
                    WriteValue(w, field.GetValue(obj), field.FieldType);
                }
            }
            w.WriteEndObject();
        }

        static void WriteValue(Utf8JsonWriter w, object value, Type type)
        {
            if (type == typeof(string))
            {
                w.WriteStringValue((string)value ?? "");
            }
            else if (type == typeof(bool))
            {
                w.WriteBooleanValue((bool)value);
            }
            else if (type.IsEnum)
            {
                w.WriteNumberValue(Convert.ToInt64(value));
            }
            else if (type == typeof(float))
            {
                w.WriteNumberValue((float)value);
            }
            else if (type == typeof(double))
            {
                w.WriteNumberValue((double)value);
            }
            else if (type == typeof(ulong))
            {
                w.WriteNumberValue((ulong)value);
            }
            else if (type.IsPrimitive)
            {
                w.WriteNumberValue(Convert.ToInt64(value));
            }
            else if (ElementType(type) is Type item)
            {
                w.WriteStartArray();
                foreach (object v in (IEnumerable)value ?? Array.Empty<object>())
                {
                    WriteValue(w, v, item);
                }
                w.WriteEndArray();
            }
            else
            {
                // Unity has no null for serializable classes: it writes the defaults.
                WriteObject(w, value ?? Create(type));
            }
        }

        // ---- types ----

        static IEnumerable<FieldInfo> Fields(Type type)
        {
            var chain = new Stack<Type>();
            for (Type t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
            {
                chain.Push(t);
            }
            foreach (Type t in chain)
            {
                foreach (FieldInfo field in Cloner.SerializedFields(t))
                {
                    yield return field;
                }
            }
        }

        static bool Writable(Type type) =>
            IsLeaf(type) || Cloner.IsCustomSerializable(type) || ElementType(type) is Type item && (IsLeaf(item) || Cloner.IsCustomSerializable(item));

        static bool IsLeaf(Type type) => type == typeof(string) || type.IsEnum || type.IsPrimitive && type != typeof(char);

        // The item type of a T[] or List<T> field, else null.
        static Type ElementType(Type type) =>
            type.IsArray ? type.GetElementType()
            : type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>) ? type.GetGenericArguments()[0]
            : null;

        static object Create(Type type)
        {
            if (type.IsValueType || type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) != null)
            {
                return Activator.CreateInstance(type, true);
            }
            return RuntimeHelpers.GetUninitializedObject(type);
        }

        static object Default(Type type) => type.IsValueType ? Activator.CreateInstance(type) : null;
    }
}
