// Stand-in for System.Json (not served): JsonValue over System.Text.Json.Nodes.
using System.Collections.Generic;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace System.Json
{
    public class JsonValue
    {
        private static readonly JsonSerializerOptions TextOptions = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        private readonly JsonNode node;

        private JsonValue(JsonNode node)
        {
            this.node = node;
        }

        public static JsonValue Load(Stream stream)
        {
            return Wrap(JsonNode.Parse(stream));
        }

        public static JsonValue Parse(string jsonString)
        {
            return Wrap(JsonNode.Parse(jsonString));
        }

        public bool ContainsKey(string key)
        {
            return node.AsObject().ContainsKey(key);
        }

        public JsonValue this[string key]
        {
            get
            {
                if (!node.AsObject().TryGetPropertyValue(key, out var value))
                    throw new KeyNotFoundException(key);
                return Wrap(value);
            }
        }

        /// <summary>
        /// A null value throws NullReferenceException here, not System.Json's
        /// ArgumentNullException, and a JSON string such as "true" fails here where System.Json
        /// converts it.
        /// </summary>
        public static explicit operator bool(JsonValue value)
        {
            return value.node.GetValue<bool>();
        }

        public static explicit operator string(JsonValue value)
        {
            return value?.node.GetValue<string>();
        }

        public override string ToString()
        {
            return node.ToJsonString(TextOptions);
        }

        private static JsonValue Wrap(JsonNode node)
        {
            return node == null ? null : new JsonValue(node);
        }
    }
}
