// Stand-in for the Unity engine (UnityEngine core): JsonUtility over public and [SerializeField] fields, like Unity's serializer.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    public static class JsonUtility
    {
        const int MaxDepth = 10;

        static readonly Dictionary<Type, FieldInfo[]> s_Fields = new Dictionary<Type, FieldInfo[]>();

        static FieldInfo[] Fields(Type type)
        {
            lock (s_Fields)
            {
                if (s_Fields.TryGetValue(type, out var fs)) return fs;
                var chain = new List<Type>();
                for (var t = type; t is not null && t != typeof(object) && t != typeof(ValueType) && t != typeof(Object)
                     && t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
                    chain.Insert(0, t);
                var list = new List<FieldInfo>();
                foreach (var t in chain)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (f.IsInitOnly || f.IsLiteral || f.IsNotSerialized) continue;
                        if (!f.IsPublic && !f.IsDefined(typeof(SerializeField), false)) continue;
                        if (!Supported(f.FieldType)) continue;
                        list.Add(f);
                    }
                return s_Fields[type] = list.ToArray();
            }
        }

        static bool IsEngineStruct(Type t) => t.IsValueType && t.Assembly == typeof(Object).Assembly && !t.IsEnum;

        static bool Supported(Type t)
        {
            // decimal fields are serialized here, while Unity's serializer skips them.
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal)) return true;
            if (typeof(Object).IsAssignableFrom(t)) return true;
            if (typeof(Delegate).IsAssignableFrom(t)) return false;
            if (t.IsArray) return t.GetArrayRank() == 1 && !t.GetElementType().IsArray && Supported(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) { var e = t.GetGenericArguments()[0]; return !IsListOrArray(e) && Supported(e); }
            if (t.IsGenericType && t.GetGenericTypeDefinition() != typeof(List<>) && typeof(IEnumerable).IsAssignableFrom(t)) return false;
            if (IsEngineStruct(t)) return true;
            return t.IsDefined(typeof(SerializableAttribute), false) && !t.IsAbstract && !t.IsInterface;
        }

        static bool IsListOrArray(Type t) => t.IsArray || t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);

        // ---------- writing ----------
        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj is null) return "";
            var type = obj.GetType();
            if (type.IsPrimitive || type == typeof(string) || type.IsEnum || type.IsArray || IsListOrArray(type))
                throw new ArgumentException("JSON must represent an object type.");
            var sb = new StringBuilder();
            WriteObject(sb, obj, type, prettyPrint, 0);
            return sb.ToString();
        }

        static void Indent(StringBuilder sb, bool pretty, int level) { if (pretty) { sb.Append('\n'); sb.Append(' ', level * 4); } }

        static void WriteObject(StringBuilder sb, object obj, Type type, bool pretty, int level)
        {
            sb.Append('{');
            bool first = true;
            foreach (var f in Fields(type))
            {
                if (level >= MaxDepth && !f.FieldType.IsPrimitive && f.FieldType != typeof(string)) continue;
                if (!first) sb.Append(',');
                first = false;
                Indent(sb, pretty, level + 1);
                WriteString(sb, f.Name);
                sb.Append(pretty ? ": " : ":");
                WriteValue(sb, f.GetValue(obj), f.FieldType, pretty, level + 1);
            }
            if (!first) Indent(sb, pretty, level);
            sb.Append('}');
        }

        static void WriteValue(StringBuilder sb, object v, Type t, bool pretty, int level)
        {
            if (t == typeof(string)) { WriteString(sb, (string)v ?? ""); return; }
            if (t == typeof(bool)) { sb.Append((bool)v ? "true" : "false"); return; }
            if (t == typeof(float)) { WriteFloat(sb, (float)v); return; }
            if (t == typeof(double)) { WriteDouble(sb, (double)v); return; }
            if (t == typeof(char)) { sb.Append((int)(char)v); return; }
            if (t.IsEnum) { sb.Append(Convert.ToInt64(v, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture)); return; }
            if (t.IsPrimitive || t == typeof(decimal)) { sb.Append(Convert.ToString(v, CultureInfo.InvariantCulture)); return; }
            if (typeof(Object).IsAssignableFrom(t))
            {
                var o = v as Object;
                sb.Append("{\"instanceID\":").Append(o ? o.GetInstanceID() : 0).Append('}');
                return;
            }
            if (IsListOrArray(t))
            {
                var et = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
                sb.Append('[');
                bool first = true;
                if (v is IEnumerable e)
                    foreach (var item in e)
                    {
                        if (!first) sb.Append(',');
                        first = false;
                        Indent(sb, pretty, level + 1);
                        WriteValue(sb, item, et, pretty, level + 1);
                    }
                if (!first) Indent(sb, pretty, level);
                sb.Append(']');
                return;
            }
            // Serializable class or struct: null classes are written as default instances, as Unity does.
            v ??= CreateDefault(t);
            WriteObject(sb, v, t, pretty, level);
        }

        static void WriteFloat(StringBuilder sb, float f)
        {
            if (float.IsNaN(f)) { sb.Append("NaN"); return; }
            if (float.IsInfinity(f)) { sb.Append(f > 0 ? "Infinity" : "-Infinity"); return; }
            var s = f.ToString("R", CultureInfo.InvariantCulture);
            sb.Append(s.Contains('.') || s.Contains('E') ? s : s + ".0");
        }

        static void WriteDouble(StringBuilder sb, double d)
        {
            if (double.IsNaN(d)) { sb.Append("NaN"); return; }
            if (double.IsInfinity(d)) { sb.Append(d > 0 ? "Infinity" : "-Infinity"); return; }
            var s = d.ToString("R", CultureInfo.InvariantCulture);
            sb.Append(s.Contains('.') || s.Contains('E') ? s : s + ".0");
        }

        static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (var c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        // ---------- reading ----------
        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (typeof(Object).IsAssignableFrom(type)) throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            object obj = CreateDefault(type);
            using var doc = Parse(json);
            ReadInto(doc.RootElement, ref obj, type, 0);
            return obj;
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (string.IsNullOrEmpty(json)) return;
            if (objectToOverwrite is null) throw new ArgumentNullException(nameof(objectToOverwrite));
            using var doc = Parse(json);
            object o = objectToOverwrite;
            ReadInto(doc.RootElement, ref o, o.GetType(), 0);
        }

        static JsonDocument Parse(string json)
        {
            try { return JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip }); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
        }

        static object CreateDefault(Type t)
        {
            if (t == typeof(string)) return "";
            if (t.IsArray) return Array.CreateInstance(t.GetElementType(), 0);
            try { return Activator.CreateInstance(t, true); }
            catch (MissingMethodException) { return System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(t); }
        }

        static void ReadInto(JsonElement e, ref object obj, Type type, int depth)
        {
            if (e.ValueKind != JsonValueKind.Object) throw new ArgumentException("JSON must represent an object type.");
            foreach (var f in Fields(type))
            {
                if (!TryGetProperty(e, f, out var pe)) continue;
                var current = f.GetValue(obj);
                var v = ReadValue(pe, f.FieldType, current, depth + 1);
                f.SetValue(obj, v);
            }
        }

        static bool TryGetProperty(JsonElement e, FieldInfo f, out JsonElement value)
        {
            if (e.TryGetProperty(f.Name, out value)) return true;
            foreach (var a in f.GetCustomAttributes<Serialization.FormerlySerializedAsAttribute>(false))
                if (e.TryGetProperty(a.oldName, out value)) return true;
            return false;
        }

        static object ReadValue(JsonElement e, Type t, object current, int depth)
        {
            try
            {
                if (t == typeof(string)) return e.ValueKind == JsonValueKind.String ? e.GetString() : e.ValueKind == JsonValueKind.Null ? "" : e.GetRawText();
                if (t == typeof(bool)) return e.ValueKind == JsonValueKind.True || (e.ValueKind == JsonValueKind.Number && e.GetDouble() != 0);
                if (t.IsEnum)
                {
                    if (e.ValueKind == JsonValueKind.String) return Enum.TryParse(t, e.GetString(), true, out var ev) ? ev : current;
                    return Enum.ToObject(t, (long)Number(e));
                }
                if (t == typeof(float)) return (float)Number(e);
                if (t == typeof(double)) return Number(e);
                if (t == typeof(decimal)) return (decimal)Number(e);
                if (t == typeof(char)) return (char)(int)Number(e);
                if (t.IsPrimitive) return Convert.ChangeType(Math.Round(Number(e)), t, CultureInfo.InvariantCulture);
                if (typeof(Object).IsAssignableFrom(t)) return current; // object references are not restored
                if (IsListOrArray(t))
                {
                    if (e.ValueKind != JsonValueKind.Array) return current;
                    var et = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
                    var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(et));
                    foreach (var item in e.EnumerateArray()) list.Add(ReadValue(item, et, et.IsValueType ? Activator.CreateInstance(et) : null, depth + 1));
                    if (!t.IsArray) return list;
                    var arr = Array.CreateInstance(et, list.Count);
                    list.CopyTo(arr, 0);
                    return arr;
                }
                if (e.ValueKind != JsonValueKind.Object || depth > MaxDepth) return current;
                object obj = current ?? CreateDefault(t);
                ReadInto(e, ref obj, t, depth);
                return obj;
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidOperationException || ex is OverflowException)
            {
                return current;
            }
        }

        static double Number(JsonElement e) => e.ValueKind switch
        {
            JsonValueKind.Number => e.GetDouble(),
            JsonValueKind.String => e.GetString() switch
            {
                "NaN" => double.NaN,
                "Infinity" => double.PositiveInfinity,
                "-Infinity" => double.NegativeInfinity,
                var s => double.Parse(s, CultureInfo.InvariantCulture),
            },
            JsonValueKind.True => 1,
            _ => 0,
        };
    }
}
