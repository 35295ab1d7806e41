/*
 * Holds a change's named values and carries them through JSON with their CLR types intact.
 * EntityValues wraps a private dictionary behind a read-only interface, gives typed reads that
 * convert stored values, and builds new instances for removals and merges.
 * EntityValuesJsonConverter tags each value with a one-letter type code when writing and uses that
 * tag to rebuild the same type when reading. It recurses for EntityValues nested inside
 * EntityValues.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ManicTime.Shared.Storage.Timelines.ChangeLogs
{
	/// <summary>
	/// The values of an entity by name. Immutable: every change gives a new instance.
	/// </summary>
	[JsonConverter(typeof(EntityValuesJsonConverter))]
	public class EntityValues : IReadOnlyDictionary<string, object>
	{
		private readonly Dictionary<string, object> _values;

		public EntityValues(IEnumerable<KeyValuePair<string, object>> values)
		{
			// ToDictionary throws ArgumentException on a duplicate or null name, so the names in
			// every instance are unique.
			_values = values.ToDictionary(kv => kv.Key, kv => kv.Value);
		}

		public EntityValues(params KeyValuePair<string, object>[] values) : this((IEnumerable<KeyValuePair<string, object>>)values)
		{
		}

		/// <summary>
		/// A name whose value is null is left out entirely, so ContainsKey returns false for it
		/// afterwards.
		/// </summary>
		public static EntityValues CreateNonNullValues(params KeyValuePair<string, object>[] values) => new EntityValues(values.Where(kv => kv.Value != null));

		/// <summary>
		/// Throws KeyNotFoundException when the name is absent.
		/// </summary>
		public object GetValue(string name) => _values[name];

		public T GetValue<T>(string name) => ConvertTo<T>(_values[name]);

		/// <summary>
		/// An absent name and a null value both give default(T): null for string, 0 for int, null
		/// for int?.
		/// </summary>
		public T GetValueOrDefault<T>(string name) => _values.TryGetValue(name, out var value) && value != null ? ConvertTo<T>(value) : default;

		/// <summary>
		/// Names that are not present are ignored.
		/// </summary>
		public EntityValues Without(params string[] names) => new EntityValues(_values.Where(kv => !names.Contains(kv.Key)));

		/// <summary>
		/// The argument's values win: {a:1, b:2} merged with {b:3, c:4} gives {a:1, b:3, c:4}.
		/// </summary>
		public EntityValues AddOrReplaceWith(EntityValues values) => new EntityValues(_values.Where(kv => !values.ContainsKey(kv.Key)).Concat(values));

		/// <summary>
		/// Requires the same count and every name present in other with an equal value; because the
		/// counts match, other cannot hold any extra names.
		/// </summary>
		public bool ValuesEqual(EntityValues other) => other != null && Count == other.Count && this.All(kv => other.TryGetValue(kv.Key, out var value) && ValuesEqual(kv.Value, value));

		public static bool ValuesEqual(object value, object other)
		{
			if (value is byte[] bytes && other is byte[] otherBytes)
				return bytes.SequenceEqual(otherBytes);
			if (value is EntityValues values)
				return values.ValuesEqual(other as EntityValues);
			// Boxed values compare with Equals, so an int 1 and a long 1 are not equal.
			return Equals(value, other);
		}

		/// <summary>
		/// An exact type match is returned as is, and strings come from ToString. Anything else
		/// goes through Convert.ChangeType to T, or to the underlying type for Nullable&lt;T&gt;.
		/// For example, a stored long 5 read as int? gives 5, while a Guid read as int throws
		/// InvalidCastException.
		/// </summary>
		private static T ConvertTo<T>(object value)
		{
			if (value is T typed)
				return typed;
			if (typeof(T) == typeof(string))
				return (T)(object)value?.ToString();
			return (T)Convert.ChangeType(value, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T));
		}

		public int Count => _values.Count;

		public IEnumerable<string> Keys => _values.Keys;

		public IEnumerable<object> Values => _values.Values;

		public object this[string key] => _values[key];

		public bool ContainsKey(string key) => _values.ContainsKey(key);

		public bool TryGetValue(string key, out object value) => _values.TryGetValue(key, out value);

		public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => _values.GetEnumerator();

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}

	/// <summary>
	/// Writes each value with its type, so a value reads back as the same type: {"name": ["g", "…"]}.
	/// </summary>
	public class EntityValuesJsonConverter : JsonConverter<EntityValues>
	{
		public override EntityValues Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
		{
			var values = new List<KeyValuePair<string, object>>();
			foreach (var property in JsonElement.ParseValue(ref reader).EnumerateObject())
			{
				object value = null;
				// Only the two-element [tag, value] form carries a value; a JSON null, or any
				// other shape, reads back as null.
				if (property.Value.ValueKind == JsonValueKind.Array)
				{
					var v = property.Value[1];
					// An unknown tag also leaves the value null.
					switch (property.Value[0].GetString())
					{
						case "s": value = v.GetString(); break;
						case "i": value = v.GetInt32(); break;
						case "l": value = v.GetInt64(); break;
						case "d": value = v.GetDouble(); break;
						case "b": value = v.GetBoolean(); break;
						case "g": value = v.GetGuid(); break;
						case "y": value = v.GetBytesFromBase64(); break;
						case "o": value = v.GetDateTimeOffset(); break;
						// Nested EntityValues are read with the same options, so this converter
						// applies recursively.
						case "e": value = v.Deserialize<EntityValues>(options); break;
					}
				}
				// Null values are kept here, unlike in CreateNonNullValues, so a name written as
				// null reads back as present with a null value.
				values.Add(new KeyValuePair<string, object>(property.Name, value));
			}
			return new EntityValues(values);
		}

		public override void Write(Utf8JsonWriter writer, EntityValues value, JsonSerializerOptions options)
		{
			writer.WriteStartObject();
			foreach (var kv in value)
			{
				writer.WritePropertyName(kv.Key);
				// Null is written bare, without a tag, which matches the non-array case in Read.
				if (kv.Value == null)
				{
					writer.WriteNullValue();
					continue;
				}
				writer.WriteStartArray();
				switch (kv.Value)
				{
					case string s: writer.WriteStringValue("s"); writer.WriteStringValue(s); break;
					// Tagging int as "i", separate from long's "l", makes 5 read back as an int,
					// not a long.
					case int i: writer.WriteStringValue("i"); writer.WriteNumberValue(i); break;
					case long l: writer.WriteStringValue("l"); writer.WriteNumberValue(l); break;
					case double d: writer.WriteStringValue("d"); writer.WriteNumberValue(d); break;
					case bool b: writer.WriteStringValue("b"); writer.WriteBooleanValue(b); break;
					case Guid g: writer.WriteStringValue("g"); writer.WriteStringValue(g); break;
					case byte[] y: writer.WriteStringValue("y"); writer.WriteBase64StringValue(y); break;
					case DateTimeOffset o: writer.WriteStringValue("o"); writer.WriteStringValue(o); break;
					case EntityValues e: writer.WriteStringValue("e"); JsonSerializer.Serialize(writer, e, options); break;
					// Any other type, such as float or DateTime, cannot be written.
					default: throw new NotSupportedException($"Unsupported value type: {kv.Value.GetType()}");
				}
				writer.WriteEndArray();
			}
			writer.WriteEndObject();
		}
	}
}
