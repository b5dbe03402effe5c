// Stand-in for UnityEngine.JsonUtility: public and [SerializeField] fields of [Serializable] types, in declaration order, deterministic output.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    public static class JsonUtility
    {
        const int MaxDepth = 10;
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        static readonly string[] Specials = { "NaN", "Infinity", "-Infinity" };
        static readonly ConcurrentDictionary<Type, FieldInfo[]> Cache = new ConcurrentDictionary<Type, FieldInfo[]>();

        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var sb = new StringBuilder();
            WriteObject(sb, obj, obj.GetType(), prettyPrint, 0, 0);
            return sb.ToString();
        }

        public static T FromJson<T>(string json) => string.IsNullOrEmpty(json) ? default(T) : (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type)
        {
            if (type == null) throw new ArgumentNullException(nameof(type));
            if (string.IsNullOrEmpty(json)) return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (typeof(Object).IsAssignableFrom(type)) throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + "'.");
            JsonDocument doc;
            try { doc = JsonDocument.Parse(QuoteSpecials(json)); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
            using (doc)
            {
                if (doc.RootElement.ValueKind != JsonValueKind.Object) throw new ArgumentException("JSON must represent an object type.");
                var target = Create(type);
                ReadFields(doc.RootElement, target, type);
                return target;
            }
        }

        // Serialized fields: base classes first, declaration order within each class.
        static FieldInfo[] Fields(Type type) => Cache.GetOrAdd(type, t =>
        {
            var chain = new List<Type>();
            for (var c = t; c != null && c != typeof(object) && c != typeof(ValueType) && !(c.Namespace == "UnityEngine" && typeof(Object).IsAssignableFrom(c)); c = c.BaseType) chain.Insert(0, c);
            return chain.SelectMany(c => c.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                .Where(f => (f.IsPublic || f.IsDefined(typeof(SerializeField), false)) && !f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute), false) && !f.IsSpecialName && Supported(f.FieldType))
                .OrderBy(f => f.MetadataToken)).ToArray();
        });

        static bool Supported(Type t)
        {
            if (t.IsPrimitive) return t != typeof(IntPtr) && t != typeof(UIntPtr);
            if (t == typeof(string) || t.IsEnum || typeof(Object).IsAssignableFrom(t)) return true;
            var et = ElementType(t);
            if (et != null) return ElementType(et) == null && !et.IsArray && Supported(et);
            if (t.IsArray || t.IsPointer || t.IsByRef || t.IsInterface || t.IsAbstract || t.ContainsGenericParameters || typeof(Delegate).IsAssignableFrom(t)) return false;
            string ns = t.Namespace ?? "";
            if (ns == "System" || ns.StartsWith("System.", StringComparison.Ordinal)) return false;
            return t.IsDefined(typeof(SerializableAttribute), false) || t.IsValueType && (ns == "UnityEngine" || ns.StartsWith("UnityEngine.", StringComparison.Ordinal));
        }

        static Type ElementType(Type t) =>
            t.IsSZArray ? t.GetElementType() : t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) ? t.GetGenericArguments()[0] : null;

        static bool Composite(Type t)
        {
            t = ElementType(t) ?? t;
            return !(t.IsPrimitive || t == typeof(string) || t.IsEnum || typeof(Object).IsAssignableFrom(t));
        }

        static object Create(Type t) =>
            t.IsValueType || t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(t, true) : RuntimeHelpers.GetUninitializedObject(t);

        static void NewLine(StringBuilder sb, int indent) => sb.Append('\n').Append(' ', 4 * indent);

        static void WriteObject(StringBuilder sb, object obj, Type t, bool pretty, int indent, int depth)
        {
            bool any = false;
            sb.Append('{');
            foreach (var f in Fields(t))
            {
                if (depth >= MaxDepth && Composite(f.FieldType)) continue;
                if (any) sb.Append(',');
                any = true;
                if (pretty) NewLine(sb, indent + 1);
                WriteString(sb, f.Name);
                sb.Append(pretty ? ": " : ":");
                WriteValue(sb, f.GetValue(obj), f.FieldType, pretty, indent + 1, depth);
            }
            if (any && pretty) NewLine(sb, indent);
            sb.Append('}');
        }

        static void WriteValue(StringBuilder sb, object v, Type t, bool pretty, int indent, int depth)
        {
            Type et;
            if (t == typeof(string)) WriteString(sb, (string)v ?? "");
            else if (t == typeof(bool)) sb.Append((bool)v ? "true" : "false");
            else if (t == typeof(float)) sb.Append(((float)v).ToString("R", Inv));   // NaN, Infinity, -Infinity
            else if (t == typeof(double)) sb.Append(((double)v).ToString("R", Inv));
            else if (t == typeof(char)) sb.Append(((int)(char)v).ToString(Inv));
            else if (t.IsEnum) sb.Append(Convert.ToString(Convert.ChangeType(v, Enum.GetUnderlyingType(t), Inv), Inv));
            else if (t.IsPrimitive) sb.Append(Convert.ToString(v, Inv));
            else if (typeof(Object).IsAssignableFrom(t))
            {
                sb.Append('{');
                if (pretty) NewLine(sb, indent + 1);
                sb.Append(pretty ? "\"instanceID\": 0" : "\"instanceID\":0");
                if (pretty) NewLine(sb, indent);
                sb.Append('}');
            }
            else if ((et = ElementType(t)) != null)
            {
                bool any = false;
                sb.Append('[');
                if (v != null)
                    foreach (var item in (IEnumerable)v)
                    {
                        if (any) sb.Append(',');
                        any = true;
                        if (pretty) NewLine(sb, indent + 1);
                        WriteValue(sb, item, et, pretty, indent + 1, depth);
                    }
                if (any && pretty) NewLine(sb, indent);
                sb.Append(']');
            }
            else WriteObject(sb, v ?? Create(t), t, pretty, indent, depth + 1);
        }

        static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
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
                        if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4", Inv));
                        else sb.Append(c);
                        break;
                }
            sb.Append('"');
        }

        // Bare NaN / Infinity / -Infinity (as written for floats) become strings so that JsonDocument accepts them.
        static string QuoteSpecials(string s)
        {
            if (s.IndexOf("NaN", StringComparison.Ordinal) < 0 && s.IndexOf("Infinity", StringComparison.Ordinal) < 0) return s;
            var sb = new StringBuilder(s.Length + 16);
            bool inString = false;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (!inString && (c == 'N' || c == 'I' || c == '-'))
                {
                    string w = null;
                    foreach (var x in Specials) if (string.CompareOrdinal(s, i, x, 0, x.Length) == 0) w = x;
                    if (w != null) { sb.Append('"').Append(w).Append('"'); i += w.Length - 1; continue; }
                }
                sb.Append(c);
                if (inString && c == '\\' && i + 1 < s.Length) sb.Append(s[++i]);
                else if (c == '"') inString = !inString;
            }
            return sb.ToString();
        }

        static void ReadFields(JsonElement e, object target, Type t)
        {
            foreach (var f in Fields(t))
                if (e.TryGetProperty(f.Name, out var v) && TryRead(v, f.FieldType, f.GetValue(target), out var value)) f.SetValue(target, value);
        }

        static bool TryRead(JsonElement v, Type t, object current, out object value)
        {
            value = null;
            var k = v.ValueKind;
            if (t == typeof(string))
            {
                if (k == JsonValueKind.String) value = v.GetString();
                return k == JsonValueKind.String || k == JsonValueKind.Null;
            }
            if (t == typeof(bool))
            {
                value = k == JsonValueKind.True;
                return k == JsonValueKind.True || k == JsonValueKind.False;
            }
            if (t == typeof(float) || t == typeof(double))
            {
                string text = k == JsonValueKind.Number ? v.GetRawText() : k == JsonValueKind.String && Array.IndexOf(Specials, v.GetString()) >= 0 ? v.GetString() : null;
                if (text == null) return false;
                value = t == typeof(float) ? (object)float.Parse(text, NumberStyles.Float, Inv) : double.Parse(text, NumberStyles.Float, Inv);
                return true;
            }
            if (t.IsPrimitive || t.IsEnum)
            {
                if (k != JsonValueKind.Number) return false;
                value = Integer(v, t);
                return true;
            }
            var et = ElementType(t);
            if (typeof(Object).IsAssignableFrom(et ?? t)) return false;
            if (et != null)
            {
                if (k != JsonValueKind.Array && k != JsonValueKind.Null) return false;
                var items = new List<object>();
                if (k == JsonValueKind.Array)
                    foreach (var item in v.EnumerateArray())
                        items.Add(TryRead(item, et, null, out var x) ? x : et.IsValueType ? Activator.CreateInstance(et) : et == typeof(string) ? null : Create(et));
                if (t.IsArray)
                {
                    var a = Array.CreateInstance(et, items.Count);
                    for (int i = 0; i < items.Count; i++) a.SetValue(items[i], i);
                    value = a;
                }
                else
                {
                    var list = (IList)Activator.CreateInstance(t);
                    foreach (var x in items) list.Add(x);
                    value = list;
                }
                return true;
            }
            if (k != JsonValueKind.Object && k != JsonValueKind.Null) return false;
            value = k == JsonValueKind.Null || current == null ? Create(t) : current;
            if (k == JsonValueKind.Object) ReadFields(v, value, t);
            return true;
        }

        static object Integer(JsonElement v, Type t)
        {
            long l;
            if (!v.TryGetInt64(out l)) l = v.TryGetUInt64(out var u) ? unchecked((long)u) : (long)double.Parse(v.GetRawText(), NumberStyles.Float, Inv);
            if (t.IsEnum) return Enum.ToObject(t, l);
            unchecked
            {
                switch (Type.GetTypeCode(t))
                {
                    case TypeCode.Char: return (char)l;
                    case TypeCode.SByte: return (sbyte)l;
                    case TypeCode.Byte: return (byte)l;
                    case TypeCode.Int16: return (short)l;
                    case TypeCode.UInt16: return (ushort)l;
                    case TypeCode.Int32: return (int)l;
                    case TypeCode.UInt32: return (uint)l;
                    case TypeCode.UInt64: return (ulong)l;
                    default: return l;
                }
            }
        }
    }
}
