// Stands in for Unity's JsonUtility, over System.Text.Json: public fields of any depth, enums as
// numbers, NaN kept, null strings and arrays written empty, missing fields left at their
// default, a JSON number read into a string field as its text, and old names from
// FormerlySerializedAs read too.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using UnityEngine.Serialization;

namespace UnityEngine
{
    public static class JsonUtility
    {
        private static readonly JsonSerializerOptions Compact = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        private static readonly JsonSerializerOptions Indented = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping, WriteIndented = true };

        public static string ToJson(object obj)
        {
            return ToJson(obj, false);
        }

        public static string ToJson(object obj, bool prettyPrint)
        {
            return obj == null ? "" : Write(obj, obj.GetType()).ToJsonString(prettyPrint ? Indented : Compact);
        }

        public static T FromJson<T>(string json)
        {
            return (T)Read(Parse(json), typeof(T), null);
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            Populate(objectToOverwrite, Parse(json));
        }

        private static JsonObject Parse(string json)
        {
            JsonNode node;
            try
            {
                node = JsonNode.Parse(json);
            }
            catch (JsonException e)
            {
                throw new ArgumentException("JSON parse error: " + e.Message);
            }

            return node as JsonObject ?? throw new ArgumentException("JSON must represent an object type.");
        }

        private static IEnumerable<FieldInfo> Fields(Type type)
        {
            // Only public fields are taken in this stub; Unity also serializes non-public fields
            // marked [SerializeField].
            return type.GetFields(BindingFlags.Instance | BindingFlags.Public)
                .Where(f => !f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute)));
        }

        private static JsonNode Write(object value, Type type)
        {
            if (type == typeof(string))
                return JsonValue.Create((string)value ?? "");
            if (type.IsEnum)
                return JsonValue.Create(Convert.ToInt64(value));
            if (value is float f && !float.IsFinite(f))
                return JsonValue.Create(f.ToString(CultureInfo.InvariantCulture));
            if (value is double d && !double.IsFinite(d))
                return JsonValue.Create(d.ToString(CultureInfo.InvariantCulture));
            if (type.IsPrimitive || type == typeof(Guid))
                return JsonValue.Create(JsonSerializer.SerializeToElement(value, type));

            var elementType = ElementType(type);
            if (elementType != null)
                return new JsonArray(((IEnumerable)value ?? Array.Empty<object>()).Cast<object>()
                    .Select(e => Write(e, elementType)).ToArray());

            // In this stub a nested class or struct is written whether or not it is marked
            // [Serializable], unlike Unity, which leaves out fields of such types that lack the
            // attribute.
            value ??= Activator.CreateInstance(type);
            var node = new JsonObject();
            foreach (var field in Fields(type))
                node[field.Name] = Write(field.GetValue(value), field.FieldType);
            return node;
        }

        private static Type ElementType(Type type)
        {
            if (type.IsArray)
                return type.GetElementType();
            return type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>) ? type.GetGenericArguments()[0] : null;
        }

        private static object Read(JsonNode node, Type type, object current)
        {
            if (node == null)
                return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (type == typeof(string))
                return node is JsonValue text && text.GetValueKind() == JsonValueKind.String ? text.GetValue<string>() : node.ToJsonString();
            if (type.IsEnum)
                return Enum.ToObject(type, node.GetValue<long>());
            if (type == typeof(float) || type == typeof(double))
            {
                var number = node.GetValueKind() == JsonValueKind.String
                    ? double.Parse(node.GetValue<string>(), CultureInfo.InvariantCulture)
                    : node.GetValue<double>();
                return Convert.ChangeType(number, type, CultureInfo.InvariantCulture);
            }

            if (type.IsPrimitive || type == typeof(Guid))
                return node.Deserialize(type);

            var elementType = ElementType(type);
            if (elementType != null)
            {
                if (node is not JsonArray array)
                    return current;
                var items = array.Select(e => Read(e, elementType, null)).ToArray();
                var result = Array.CreateInstance(elementType, items.Length);
                Array.Copy(items, result, items.Length);
                return type.IsArray ? result : Activator.CreateInstance(type, result);
            }

            if (node is not JsonObject obj)
                return current;
            var target = current ?? Activator.CreateInstance(type, true);
            Populate(target, obj);
            return target;
        }

        private static void Populate(object target, JsonObject node)
        {
            foreach (var field in Fields(target.GetType()))
            {
                var names = field.GetCustomAttributes<FormerlySerializedAsAttribute>().Select(a => a.oldName).Prepend(field.Name);
                var name = names.FirstOrDefault(node.ContainsKey);
                if (name == null)
                    continue;

                try
                {
                    var current = field.FieldType.IsValueType ? field.GetValue(target) : null;
                    field.SetValue(target, Read(node[name], field.FieldType, current));
                }
                catch (Exception)
                {
                    // A value of another kind than the field's is skipped.
                }
            }
        }
    }
}
