// Stand-in of the cloud back end (not the maker's server): the where conditions and the order of queries.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TaltatroServer
{
	static class Query
	{
		/// <summary>{"field":{"$op":value}}, {"$and":[...]}, {"$or":[...]}; a field may be a dotted path.</summary>
		public static bool Matches(JsonObject record, JsonObject where)
		{
			foreach (KeyValuePair<string, JsonNode> term in where) {
				bool ok;
				if (term.Key == "$and")
					ok = ((JsonArray)term.Value).All(c => Matches(record, (JsonObject)c));
				else if (term.Key == "$or")
					ok = ((JsonArray)term.Value).Any(c => Matches(record, (JsonObject)c));
				else
					ok = ((JsonObject)term.Value).All(op => test(resolve(record, term.Key), op.Key, op.Value));
				if (!ok)
					return false;
			}
			return true;
		}

		static JsonNode resolve(JsonObject record, string path)
		{
			JsonNode node = record;
			foreach (string name in path.Split('.')) {
				JsonObject obj = node as JsonObject;
				if (obj == null || !obj.TryGetPropertyValue(name, out node))
					return null;
			}
			return node;
		}

		static bool test(JsonNode value, string op, JsonNode arg)
		{
			switch (op) {
			case "$eq": return compare(value, arg) == 0;
			case "$ne": return compare(value, arg) != 0;
			case "$lt": return value != null && compare(value, arg) < 0;
			case "$lte": return value != null && compare(value, arg) <= 0;
			case "$gt": return value != null && compare(value, arg) > 0;
			case "$gte": return value != null && compare(value, arg) >= 0;
			case "$in": return ((JsonArray)arg).Any(a => compare(value, a) == 0);
			case "$nin": return !((JsonArray)arg).Any(a => compare(value, a) == 0);
			case "$exists": return (value != null) == arg.GetValue<bool>();
			case "$contains": return value != null && text(value).Contains(text(arg), StringComparison.Ordinal);
			case "$notContains": return value == null || !text(value).Contains(text(arg), StringComparison.Ordinal);
			case "$starts": return value != null && text(value).StartsWith(text(arg), StringComparison.Ordinal);
			case "$notStarts": return value == null || !text(value).StartsWith(text(arg), StringComparison.Ordinal);
			case "$ends": return value != null && text(value).EndsWith(text(arg), StringComparison.Ordinal);
			case "$notEnds": return value == null || !text(value).EndsWith(text(arg), StringComparison.Ordinal);
			}
			throw new FormatException("unknown operator " + op);
		}

		static string text(JsonNode node)
		{
			return node.GetValueKind() == JsonValueKind.String ? node.GetValue<string>() : node.ToJsonString();
		}

		static bool isNumber(JsonNode node)
		{
			return node != null && node.GetValueKind() == JsonValueKind.Number;
		}

		/// <summary>Numbers compare as numbers, other values as ordinal strings; a missing value comes first.</summary>
		static int compare(JsonNode a, JsonNode b)
		{
			if (a == null || b == null)
				return (a == null ? 0 : 1) - (b == null ? 0 : 1);
			if (isNumber(a) && isNumber(b))
				return double.Parse(a.ToJsonString(), CultureInfo.InvariantCulture).CompareTo(double.Parse(b.ToJsonString(), CultureInfo.InvariantCulture));
			return string.CompareOrdinal(text(a), text(b));
		}

		/// <summary>Orders by each field in turn, descending where the field starts with '-'.</summary>
		public static int CompareBy(JsonObject a, JsonObject b, string[] fields)
		{
			foreach (string field in fields) {
				bool descending = field.StartsWith("-");
				string name = descending ? field.Substring(1) : field;
				int c = compare(resolve(a, name), resolve(b, name));
				if (c != 0)
					return descending ? -c : c;
			}
			return 0;
		}
	}
}
