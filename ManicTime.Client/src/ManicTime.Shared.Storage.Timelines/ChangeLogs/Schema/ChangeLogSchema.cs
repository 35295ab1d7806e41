/*
 * Names the change-log schemas a timeline can use and converts a schema to and from its name in
 * JSON. The three known schemas are shared instances, and both Get and the converter resolve a
 * name back to them.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ManicTime.Shared.Storage.Timelines.ChangeLogs.Schema
{
	[JsonConverter(typeof(ChangeLogSchemaJsonConverter))]
	public class ChangeLogSchema
	{
		public ChangeLogSchema(string name)
		{
			Type = new ChangeLogSchemaType(name);
		}

		public ChangeLogSchemaType Type { get; }
	}

	public class ChangeLogSchemaType
	{
		public ChangeLogSchemaType(string name)
		{
			Name = name;
		}

		public string Name { get; }
	}

	public static class ChangeLogSchemas
	{
		public static readonly ChangeLogSchema ComputerUsage = new ChangeLogSchema("ManicTime/ComputerUsage");

		public static readonly ChangeLogSchema Application = new ChangeLogSchema("ManicTime/Applications");

		public static readonly ChangeLogSchema Document = new ChangeLogSchema("ManicTime/Documents");

		/// <summary>
		/// A known name returns its shared instance. Any other name gets a new instance on each
		/// call, so two unknown schemas with the same name are different objects.
		/// </summary>
		public static ChangeLogSchema Get(string name)
		{
			return new[] { ComputerUsage, Application, Document }.FirstOrDefault(s => s.Type.Name == name) ?? new ChangeLogSchema(name);
		}
	}

	public class ChangeLogSchemaJsonConverter : JsonConverter<ChangeLogSchema>
	{
		public override ChangeLogSchema Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) => ChangeLogSchemas.Get(reader.GetString());

		/// <summary>
		/// Only the name is written, so the schema reads back through Get.
		/// </summary>
		public override void Write(Utf8JsonWriter writer, ChangeLogSchema value, JsonSerializerOptions options) => writer.WriteStringValue(value.Type.Name);
	}
}
