// Stand-in for Unity's JsonUtility (public fields of [Serializable] types, arrays, lists, vectors as
// {x,y,z}), handing on to System.Text.Json; written from the game's calls.
using System;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace UnityEngine
{
    public static partial class JsonUtility
    {
        static JsonSerializerOptions Make()
        {
            var resolver = new DefaultJsonTypeInfoResolver();
            resolver.Modifiers.Add(FieldsOnly);
            return new JsonSerializerOptions {
                IncludeFields = true,
                NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
                TypeInfoResolver = resolver,
            };
        }
        static readonly JsonSerializerOptions options = Make();

        /// <summary>Unity serializes public fields, never properties.</summary>
        static void FieldsOnly(JsonTypeInfo ti)
        {
            if (ti.Kind != JsonTypeInfoKind.Object) return;
            var type = ti.Type;
            for (int i = ti.Properties.Count - 1; i >= 0; i--) {
                var member = ti.Properties[i].AttributeProvider as MemberInfo;
                // IncludeFields adds only public fields, so private fields marked
                // [SerializeField], which Unity's JsonUtility writes and reads, are dropped here.
                if (!(member is FieldInfo f) || f.IsDefined(typeof(NonSerializedAttribute), false))
                    ti.Properties.RemoveAt(i);
            }
            if (!type.IsValueType && !type.IsAbstract && ti.CreateObject == null
                    && type.GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, Type.EmptyTypes, null) != null)
                ti.CreateObject = () => Activator.CreateInstance(type, true);
        }

        public static string ToJson(object obj)
        {
            if (obj == null) return "";
            return JsonSerializer.Serialize(obj, obj.GetType(), options);
        }
        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return default;
            try {
                return JsonSerializer.Deserialize<T>(json, options);
            } catch (JsonException e) {
                throw new ArgumentException("JSON parse error: " + e.Message, e);
            }
        }
    }
}
