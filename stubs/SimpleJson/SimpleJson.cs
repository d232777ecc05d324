// Small replacement of the SimpleJson library (not its code): JsonObject, JsonArray and SimpleJson's
// (de)serializer, handing on to System.Text.Json. Integers come back as long, other numbers as double.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;

namespace SimpleJson
{
	public class JsonArray : List<object>
	{
		public JsonArray() { }

		public JsonArray(int capacity) : base(capacity) { }

		public override string ToString() { return SimpleJson.SerializeObject(this); }
	}

	public class JsonObject : IDictionary<string, object>
	{
		readonly Dictionary<string, object> members = new Dictionary<string, object>();

		public object this[string key] { get { return members[key]; } set { members[key] = value; } }
		public ICollection<string> Keys { get { return members.Keys; } }
		public ICollection<object> Values { get { return members.Values; } }
		public int Count { get { return members.Count; } }
		public bool IsReadOnly { get { return false; } }

		public void Add(string key, object value) { members.Add(key, value); }
		public void Add(KeyValuePair<string, object> item) { members.Add(item.Key, item.Value); }
		public bool ContainsKey(string key) { return members.ContainsKey(key); }
		public bool Contains(KeyValuePair<string, object> item) { return ((ICollection<KeyValuePair<string, object>>)members).Contains(item); }
		public bool Remove(string key) { return members.Remove(key); }
		public bool Remove(KeyValuePair<string, object> item) { return ((ICollection<KeyValuePair<string, object>>)members).Remove(item); }
		public bool TryGetValue(string key, out object value) { return members.TryGetValue(key, out value); }
		public void Clear() { members.Clear(); }
		public void CopyTo(KeyValuePair<string, object>[] array, int arrayIndex) { ((ICollection<KeyValuePair<string, object>>)members).CopyTo(array, arrayIndex); }
		public IEnumerator<KeyValuePair<string, object>> GetEnumerator() { return members.GetEnumerator(); }
		IEnumerator IEnumerable.GetEnumerator() { return members.GetEnumerator(); }

		public override string ToString() { return SimpleJson.SerializeObject(this); }

		// A missing key gives null, 0 or false; a present value is converted, and a wrong one throws.
		public string getString(string key) { object v; return TryGetValue(key, out v) ? Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) : null; }
		public int getInt(string key) { object v; return TryGetValue(key, out v) ? Convert.ToInt32(v, System.Globalization.CultureInfo.InvariantCulture) : 0; }
		public long getInt64(string key) { object v; return TryGetValue(key, out v) ? Convert.ToInt64(v, System.Globalization.CultureInfo.InvariantCulture) : 0L; }
		public double getDouble(string key) { object v; return TryGetValue(key, out v) ? Convert.ToDouble(v, System.Globalization.CultureInfo.InvariantCulture) : 0.0; }
		public bool getBool(string key) { object v; return TryGetValue(key, out v) ? Convert.ToBoolean(v, System.Globalization.CultureInfo.InvariantCulture) : false; }
		public JsonObject getJsonObject(string key) { object v; return TryGetValue(key, out v) ? (JsonObject)v : null; }
	}

	public static class SimpleJson
	{
		public static object DeserializeObject(string json)
		{
			object result;
			if (!TryDeserializeObject(json, out result))
				throw new SerializationException("Invalid JSON string");
			return result;
		}

		public static bool TryDeserializeObject(string json, out object result)
		{
			result = null;
			if (json == null)
				return false;
			try {
				using (JsonDocument doc = JsonDocument.Parse(json)) {
					result = fromElement(doc.RootElement);
				}
				return true;
			} catch (JsonException) {
				return false;
			}
		}

		static object fromElement(JsonElement e)
		{
			switch (e.ValueKind) {
			case JsonValueKind.Object:
				JsonObject obj = new JsonObject();
				foreach (JsonProperty p in e.EnumerateObject())
					obj[p.Name] = fromElement(p.Value);
				return obj;
			case JsonValueKind.Array:
				JsonArray arr = new JsonArray();
				foreach (JsonElement item in e.EnumerateArray())
					arr.Add(fromElement(item));
				return arr;
			case JsonValueKind.String:
				return e.GetString();
			case JsonValueKind.Number:
				long l;
				return e.TryGetInt64(out l) ? (object)l : e.GetDouble();
			case JsonValueKind.True:
				return true;
			case JsonValueKind.False:
				return false;
			default:
				return null;
			}
		}

		public static string SerializeObject(object json)
		{
			using (MemoryStream ms = new MemoryStream()) {
				using (Utf8JsonWriter writer = new Utf8JsonWriter(ms, new JsonWriterOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping })) {
					write(writer, json);
				}
				return Encoding.UTF8.GetString(ms.ToArray());
			}
		}

		static void write(Utf8JsonWriter w, object value)
		{
			if (value == null) {
				w.WriteNullValue();
			} else if (value is string) {
				w.WriteStringValue((string)value);
			} else if (value is bool) {
				w.WriteBooleanValue((bool)value);
			} else if (value is DateTime) {
				w.WriteStringValue(((DateTime)value).ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'"));
			} else if (value is double || value is float || value is decimal) {
				w.WriteNumberValue(Convert.ToDouble(value));
			} else if (value is IConvertible && value.GetType().IsPrimitive || value is Enum) {
				w.WriteNumberValue(Convert.ToInt64(value));
			} else if (value is IEnumerable<KeyValuePair<string, object>>) {
				w.WriteStartObject();
				foreach (KeyValuePair<string, object> kv in (IEnumerable<KeyValuePair<string, object>>)value) {
					w.WritePropertyName(kv.Key);
					write(w, kv.Value);
				}
				w.WriteEndObject();
			} else if (value is IDictionary) {
				w.WriteStartObject();
				foreach (DictionaryEntry kv in (IDictionary)value) {
					w.WritePropertyName(kv.Key.ToString());
					write(w, kv.Value);
				}
				w.WriteEndObject();
			} else if (value is IEnumerable) {
				w.WriteStartArray();
				foreach (object item in (IEnumerable)value)
					write(w, item);
				w.WriteEndArray();
			} else {
				// Any other object becomes the string from its ToString() in this stub, whereas
				// SimpleJson itself serializes an unknown object's public fields and properties as
				// a JSON object.
				w.WriteStringValue(value.ToString());
			}
		}
	}

	public class SerializationException : Exception
	{
		public SerializationException(string message) : base(message) { }
	}
}
