// Stand-in for the WinRT JSON API (Windows.Data.Json), which exists on Windows only: the members
// this program calls, handing on to Newtonsoft.Json.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Windows.Data.Json
{
    public interface IJsonValue
    {
        JToken Token { get; }
        JsonObject GetObject();
    }

    public class JsonValue : IJsonValue
    {
        public JToken Token { get; }

        internal JsonValue(JToken token)
        {
            Token = token;
        }

        public static JsonValue CreateStringValue(string value) => new JsonValue(new JValue(value));

        internal static IJsonValue Wrap(JToken token)
        {
            switch (token)
            {
                case JObject obj:
                    return new JsonObject(obj);
                case JArray array:
                    return new JsonArray(array);
                default:
                    return new JsonValue(token);
            }
        }

        public JsonObject GetObject() => (JsonObject)Wrap(Token);
    }

    public class JsonObject : IJsonValue
    {
        private readonly JObject _obj;
        public JToken Token => _obj;

        public JsonObject() : this(new JObject())
        {
        }

        internal JsonObject(JObject obj)
        {
            _obj = obj;
        }

        /// <summary>
        /// Throws when the text is not a JSON object.
        /// </summary>
        public static JsonObject Parse(string input) => new JsonObject(JObject.Parse(input));

        public JsonObject GetObject() => this;
        public string Stringify() => _obj.ToString(Formatting.Indented);

        /// <summary>
        /// A missing name or a value of another type throws.
        /// </summary>
        public string GetNamedString(string name) => Get(name, JTokenType.String).Value<string>();
        public bool GetNamedBoolean(string name) => Get(name, JTokenType.Boolean).Value<bool>();
        public JsonArray GetNamedArray(string name) => new JsonArray((JArray)Get(name, JTokenType.Array));
        public IJsonValue GetNamedValue(string name) => JsonValue.Wrap(Get(name, null));

        /// <summary>
        /// A missing name gives the default; a value of another type still throws.
        /// </summary>
        public string GetNamedString(string name, string defaultValue) => _obj.ContainsKey(name) ? GetNamedString(name) : defaultValue;
        public bool GetNamedBoolean(string name, bool defaultValue) => _obj.ContainsKey(name) ? GetNamedBoolean(name) : defaultValue;
        public JsonArray GetNamedArray(string name, JsonArray defaultValue) => _obj.ContainsKey(name) ? GetNamedArray(name) : defaultValue;

        public void SetNamedValue(string name, IJsonValue value) => _obj[name] = value.Token.DeepClone();
        public bool Remove(string name) => _obj.Remove(name);

        private JToken Get(string name, JTokenType? type)
        {
            if (!_obj.TryGetValue(name, out var token))
                throw new KeyNotFoundException($"No JSON value named '{name}'");
            if (type != null && token.Type != type)
                throw new System.InvalidOperationException($"JSON value '{name}' is {token.Type}, not {type}");
            return token;
        }
    }

    public class JsonArray : IJsonValue, IEnumerable<IJsonValue>
    {
        private readonly JArray _array;
        public JToken Token => _array;

        public JsonArray() : this(new JArray())
        {
        }

        internal JsonArray(JArray array)
        {
            _array = array;
        }

        public static JsonArray Parse(string input) => new JsonArray(JArray.Parse(input));

        public JsonObject GetObject() => throw new System.InvalidOperationException("JSON value is an array, not an object");

        public IEnumerator<IJsonValue> GetEnumerator() => _array.Select(JsonValue.Wrap).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
