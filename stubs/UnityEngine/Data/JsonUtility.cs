// Stand-in for Unity's JsonUtility: JSON over the fields Unity serializes (public or [SerializeField], not static,
// readonly or [NonSerialized]) of primitives, enums (as numbers), strings, arrays, List<T>, nested [Serializable]
// classes and structs; UnityEngine.Object references are written as {"instanceID":n} and never read back.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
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
        // Unity stops serializing nested classes past this depth (a class holding its own type would never end).
        const int MaxDepth = 10;
        const BindingFlags Declared = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        static readonly ConcurrentDictionary<Type, FieldInfo[]> fieldLists = new ConcurrentDictionary<Type, FieldInfo[]>();
        static readonly ConcurrentDictionary<Type, Dictionary<string, FieldInfo>> fieldMaps = new ConcurrentDictionary<Type, Dictionary<string, FieldInfo>>();
        static readonly JsonDocumentOptions readOptions = new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip };

        // ---------------------------------------------------------------- writing

        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var stream = new MemoryStream();
            var options = new JsonWriterOptions { Indented = prettyPrint, IndentSize = 4, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
            using (var w = new Utf8JsonWriter(stream, options))
            {
                WriteObject(w, obj, obj.GetType(), 0);
            }
            return Encoding.UTF8.GetString(stream.GetBuffer(), 0, (int)stream.Length);
        }

        static void WriteObject(Utf8JsonWriter w, object obj, Type type, int depth)
        {
            w.WriteStartObject();
            if (depth <= MaxDepth)
            {
                // A null nested class is written with its default values, as Unity's serializer never holds null there.
                if (obj == null) obj = NewInstance(type);
                foreach (var f in FieldsOf(type))
                {
                    w.WritePropertyName(f.Name);
                    WriteValue(w, f.GetValue(obj), f.FieldType, depth);
                }
            }
            w.WriteEndObject();
        }

        static void WriteValue(Utf8JsonWriter w, object value, Type type, int depth)
        {
            if (type == typeof(string)) w.WriteStringValue((string)value ?? "");
            else if (type == typeof(bool)) w.WriteBooleanValue((bool)value);
            else if (type == typeof(float)) WriteReal(w, (float)value, ((float)value).ToString("R", CultureInfo.InvariantCulture));
            else if (type == typeof(double)) WriteReal(w, (double)value, ((double)value).ToString("R", CultureInfo.InvariantCulture));
            else if (type == typeof(ulong)) w.WriteNumberValue((ulong)value);
            else if (type.IsEnum && Enum.GetUnderlyingType(type) == typeof(ulong)) w.WriteNumberValue(Convert.ToUInt64(value));
            else if (type.IsEnum || type.IsPrimitive) w.WriteNumberValue(Convert.ToInt64(value));
            else if (typeof(Object).IsAssignableFrom(type))
            {
                var o = value as Object;
                w.WriteStartObject();
                w.WriteNumber("instanceID", o != null ? o.GetInstanceID() : 0);
                w.WriteEndObject();
            }
            else if (ElementType(type) is Type element)
            {
                w.WriteStartArray();
                if (value is IList list)
                {
                    foreach (var item in list) WriteValue(w, item, element, depth);
                }
                w.WriteEndArray();
            }
            else WriteObject(w, value, type, depth + 1);
        }

        // JSON has no NaN or infinity; they are written as strings, which reading accepts back.
        static void WriteReal(Utf8JsonWriter w, double value, string text)
        {
            if (double.IsNaN(value) || double.IsInfinity(value)) w.WriteStringValue(text);
            else w.WriteRawValue(text, true);
        }

        // ---------------------------------------------------------------- reading

        public static T FromJson<T>(string json) => FromJson(json, typeof(T)) is T value ? value : default;

        public static object FromJson(string json, Type type)
        {
            if (type == null) throw new ArgumentNullException(nameof(type));
            // Empty or blank text gives null here, where Unity throws ArgumentException with "JSON
            // parse error: The document is empty."
            if (string.IsNullOrWhiteSpace(json)) return null;
            if (typeof(Object).IsAssignableFrom(type)) throw new ArgumentException($"Cannot deserialize JSON to new instances of type '{type.Name}.'");
            using var doc = Parse(json);
            var obj = NewInstance(type);
            ReadObject(doc.RootElement, obj, type);
            return obj;
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (objectToOverwrite == null) throw new ArgumentNullException(nameof(objectToOverwrite));
            if (string.IsNullOrWhiteSpace(json)) return;
            using var doc = Parse(json);
            ReadObject(doc.RootElement, objectToOverwrite, objectToOverwrite.GetType());
        }

        static JsonDocument Parse(string json)
        {
            JsonDocument doc;
            try
            {
                doc = JsonDocument.Parse(json, readOptions);
            }
            catch (JsonException e)
            {
                throw new ArgumentException("JSON parse error: " + e.Message, e);
            }
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                doc.Dispose();
                throw new ArgumentException("JSON must represent an object type.");
            }
            return doc;
        }

        // Keys the type has no field for are skipped; fields whose key is absent keep their value.
        static void ReadObject(JsonElement e, object target, Type type)
        {
            var fields = fieldMaps.GetOrAdd(type, t =>
            {
                var map = new Dictionary<string, FieldInfo>();
                foreach (var f in FieldsOf(t)) map[f.Name] = f;
                return map;
            });
            foreach (var p in e.EnumerateObject())
            {
                if (!fields.TryGetValue(p.Name, out var f)) continue;
                if (ReadValue(p.Value, f.GetValue(target), f.FieldType, out object value)) f.SetValue(target, value);
            }
        }

        // Says whether the JSON value gave the field a value; a value of the wrong kind leaves the field alone.
        static bool ReadValue(JsonElement v, object current, Type type, out object value)
        {
            value = null;
            var kind = v.ValueKind;
            if (type == typeof(string))
            {
                switch (kind)
                {
                    case JsonValueKind.String: value = v.GetString(); return true;
                    case JsonValueKind.Number: value = v.GetRawText(); return true;
                    case JsonValueKind.Null: value = ""; return true;
                    default: return false;
                }
            }
            if (type == typeof(bool))
            {
                if (kind == JsonValueKind.True || kind == JsonValueKind.False) value = kind == JsonValueKind.True;
                else if (kind == JsonValueKind.Number) value = v.GetDouble() != 0;
                return value != null;
            }
            if (type.IsPrimitive || type.IsEnum) return ReadNumber(v, type, out value);
            if (typeof(Object).IsAssignableFrom(type)) return false;
            if (ElementType(type) is Type element)
            {
                if (kind != JsonValueKind.Array && kind != JsonValueKind.Null) return false;
                int n = kind == JsonValueKind.Array ? v.GetArrayLength() : 0;
                IList list = type.IsArray ? Array.CreateInstance(element, n) : (IList)Activator.CreateInstance(type);
                int i = 0;
                if (kind == JsonValueKind.Array)
                {
                    foreach (var item in v.EnumerateArray())
                    {
                        object start = element.IsValueType || IsNested(element) ? NewInstance(element) : null;
                        object x = ReadValue(item, start, element, out object read) ? read : start;
                        if (type.IsArray) list[i++] = x;
                        else list.Add(x);
                    }
                }
                value = list;
                return true;
            }
            if (kind == JsonValueKind.Null && !type.IsValueType)
            {
                value = NewInstance(type);
                return true;
            }
            if (kind != JsonValueKind.Object) return false;
            value = current ?? NewInstance(type);
            ReadObject(v, value, type);
            return true;
        }

        // A number, or a string holding one (NaN and infinities are written so); a fraction into an integer is cut.
        static bool ReadNumber(JsonElement v, Type type, out object value)
        {
            value = null;
            var target = type.IsEnum ? Enum.GetUnderlyingType(type) : type;
            string text;
            if (v.ValueKind == JsonValueKind.Number) text = v.GetRawText();
            else if (v.ValueKind == JsonValueKind.String) text = v.GetString();
            else return false;
            var inv = CultureInfo.InvariantCulture;
            if (target == typeof(float))
            {
                if (!float.TryParse(text, NumberStyles.Float, inv, out float f)) return false;
                value = f;
            }
            else if (target == typeof(double))
            {
                if (!double.TryParse(text, NumberStyles.Float, inv, out double d)) return false;
                value = d;
            }
            else if (target == typeof(ulong) && ulong.TryParse(text, NumberStyles.Integer, inv, out ulong u)) value = u;
            else if (long.TryParse(text, NumberStyles.Integer, inv, out long l)) value = ToInteger(l, target);
            else if (double.TryParse(text, NumberStyles.Float, inv, out double r) && double.IsFinite(r)) value = ToInteger((long)Math.Truncate(r), target);
            else return false;
            if (type.IsEnum) value = Enum.ToObject(type, value);
            return true;
        }

        static object ToInteger(long l, Type target)
        {
            unchecked
            {
                if (target == typeof(int)) return (int)l;
                if (target == typeof(uint)) return (uint)l;
                if (target == typeof(ulong)) return (ulong)l;
                if (target == typeof(short)) return (short)l;
                if (target == typeof(ushort)) return (ushort)l;
                if (target == typeof(byte)) return (byte)l;
                if (target == typeof(sbyte)) return (sbyte)l;
                if (target == typeof(char)) return (char)l;
                return l;
            }
        }

        // ---------------------------------------------------------------- what Unity serializes

        static FieldInfo[] FieldsOf(Type type) => fieldLists.GetOrAdd(type, t =>
        {
            // Base classes first; the engine's own Object types (MonoBehaviour, ScriptableObject ...) add nothing.
            var chain = new List<Type>();
            for (var c = t; c != null && c != typeof(object) && c != typeof(ValueType); c = c.BaseType)
            {
                if (c.Assembly == typeof(Object).Assembly && typeof(Object).IsAssignableFrom(c)) break;
                chain.Insert(0, c);
            }
            var fields = new List<FieldInfo>();
            foreach (var c in chain)
            {
                foreach (var f in c.GetFields(Declared))
                {
                    if (f.IsInitOnly || f.IsLiteral || f.IsDefined(typeof(NonSerializedAttribute), false)) continue;
                    if (!f.IsPublic && !f.IsDefined(typeof(SerializeField), false)) continue;
                    if (IsSerializable(f.FieldType, true)) fields.Add(f);
                }
            }
            return fields.ToArray();
        });

        static bool IsSerializable(Type type, bool allowCollection)
        {
            if (type.IsPrimitive || type.IsEnum || type == typeof(string) || typeof(Object).IsAssignableFrom(type)) return type != typeof(IntPtr) && type != typeof(UIntPtr);
            var element = ElementType(type);
            if (element != null) return allowCollection && IsSerializable(element, false);
            if (type.IsArray) return false;
            return IsNested(type);
        }

        // A [Serializable] class or struct of the game or the engine (framework types such as Dictionary are not).
        static bool IsNested(Type type)
        {
            if (type.IsAbstract || type.IsInterface || type.IsPointer || type.ContainsGenericParameters || typeof(Delegate).IsAssignableFrom(type)) return false;
            if (!type.IsDefined(typeof(SerializableAttribute), false)) return false;
            string ns = type.Namespace ?? "";
            return ns != "System" && !ns.StartsWith("System.", StringComparison.Ordinal);
        }

        static Type ElementType(Type type)
        {
            if (type.IsArray) return type.GetArrayRank() == 1 ? type.GetElementType() : null;
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) return type.GetGenericArguments()[0];
            return null;
        }

        static object NewInstance(Type type)
        {
            if (type.IsValueType) return Activator.CreateInstance(type);
            if (type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null) return Activator.CreateInstance(type, true);
            return RuntimeHelpers.GetUninitializedObject(type);
        }
    }
}
