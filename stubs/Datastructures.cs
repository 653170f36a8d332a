// Stand-in for the game's API (Vintagestory.API.Datastructures, .Util, .Config): attribute trees, JSON
// wrappers, wildcard matching, runtime settings and translations, with the members the mod calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Vintagestory.API.Datastructures
{
    public interface IAttribute
    {
        object GetValue();
    }

    public interface ITreeAttribute : IAttribute
    {
        IAttribute this[string key] { get; set; }
        int Count { get; }
        bool HasAttribute(string key);
        void SetInt(string key, int value);
        int GetInt(string key, int defaultValue = 0);
        void SetFloat(string key, float value);
        float GetFloat(string key, float defaultValue = 0);
        void SetBool(string key, bool value);
        bool GetBool(string key, bool defaultValue = false);
        void SetString(string key, string value);
        string GetString(string key, string defaultValue = null);
        void SetAttribute(string key, IAttribute value);
        ITreeAttribute GetTreeAttribute(string key);
        ITreeAttribute Clone();
        string ToJsonToken();
    }

    /// <summary>One plain value (number, flag or text) in a tree.</summary>
    public class ScalarAttribute : IAttribute
    {
        public readonly object Value;
        public ScalarAttribute(object value) { Value = value; }
        public object GetValue() => Value;
    }

    public class TreeAttribute : ITreeAttribute
    {
        readonly Dictionary<string, IAttribute> attributes = new();

        public IAttribute this[string key]
        {
            get => attributes.TryGetValue(key, out var value) ? value : null;
            set => attributes[key] = value;
        }

        public int Count => attributes.Count;
        public object GetValue() => attributes;
        public bool HasAttribute(string key) => attributes.ContainsKey(key);

        object Raw(string key) => (this[key] as ScalarAttribute)?.Value;
        public void SetInt(string key, int value) => attributes[key] = new ScalarAttribute(value);
        public int GetInt(string key, int defaultValue = 0) => Raw(key) is IConvertible v and not string ? Convert.ToInt32(v) : defaultValue;
        public void SetFloat(string key, float value) => attributes[key] = new ScalarAttribute(value);
        public float GetFloat(string key, float defaultValue = 0) => Raw(key) is IConvertible v and not string ? Convert.ToSingle(v) : defaultValue;
        public void SetBool(string key, bool value) => attributes[key] = new ScalarAttribute(value);
        public bool GetBool(string key, bool defaultValue = false) => Raw(key) is bool v ? v : defaultValue;
        public void SetString(string key, string value) => attributes[key] = new ScalarAttribute(value);
        public string GetString(string key, string defaultValue = null) => Raw(key) as string ?? defaultValue;
        public void SetAttribute(string key, IAttribute value) => attributes[key] = value;
        public ITreeAttribute GetTreeAttribute(string key) => this[key] as ITreeAttribute;

        public ITreeAttribute Clone()
        {
            var copy = new TreeAttribute();
            foreach (var (key, value) in attributes) copy.attributes[key] = value is ITreeAttribute tree ? tree.Clone() : value;
            return copy;
        }

        public string ToJsonToken() => ToJToken().ToString(Formatting.None);

        JObject ToJToken() => new(attributes.Select(a => new JProperty(a.Key,
            a.Value is TreeAttribute tree ? tree.ToJToken() : JToken.FromObject(a.Value.GetValue()))));

        /// <summary>A tree from a JSON object; other tokens become scalar attributes.</summary>
        public static IAttribute FromJson(JToken token)
        {
            // In this stub an array token falls to the last case and is kept as one text scalar
            // holding its JSON, unlike the game, whose ToAttribute turns arrays into array
            // attributes.
            if (token is not JObject obj) return new ScalarAttribute(token.Type switch
            {
                JTokenType.Integer => (object)token.Value<int>(),
                JTokenType.Float => token.Value<float>(),
                JTokenType.Boolean => token.Value<bool>(),
                _ => token.ToString()
            });
            var tree = new TreeAttribute();
            foreach (var p in obj.Properties()) tree.attributes[p.Name] = FromJson(p.Value);
            return tree;
        }
    }

    [JsonConverter(typeof(JsonObjectConverter))]
    public class JsonObject
    {
        public readonly JToken Token;

        public JsonObject(JToken token) { Token = token; }

        public JsonObject this[string key] => new(Token is JObject obj ? obj[key] : null);
        public bool Exists => Token != null && Token.Type != JTokenType.Null;
        public string AsString(string defaultValue = null) => Exists ? Token.ToString() : defaultValue;
        public T[] AsArray<T>(T[] defaultValue = null) => Token is JArray ? Token.ToObject<T[]>() : defaultValue;
        public IAttribute ToAttribute() => Exists ? TreeAttribute.FromJson(Token) : null;
    }

    class JsonObjectConverter : JsonConverter<JsonObject>
    {
        public override JsonObject ReadJson(JsonReader reader, Type objectType, JsonObject existingValue, bool hasExistingValue, JsonSerializer serializer) =>
            new(JToken.Load(reader));
        public override void WriteJson(JsonWriter writer, JsonObject value, JsonSerializer serializer) =>
            (value?.Token ?? JValue.CreateNull()).WriteTo(writer);
    }
}

namespace Vintagestory.API.Util
{
    public static class WildcardUtil
    {
        /// <summary>Whether the text matches the pattern, where * stands for any run and ? for one character.</summary>
        public static bool Match(string needle, string haystack) =>
            needle != null && haystack != null &&
            Regex.IsMatch(haystack, "^" + Regex.Escape(needle).Replace(@"\*", ".*").Replace(@"\?", ".") + "$");
    }
}

namespace Vintagestory.API.Config
{
    public static class RuntimeEnv
    {
        public static int MainThreadId;
    }

    public static class Lang
    {
        internal static readonly Dictionary<string, string> Entries = new();

        public static string Get(string key, params object[] args) =>
            Entries.TryGetValue(key, out var text) ? string.Format(text, args) : key;
    }
}
