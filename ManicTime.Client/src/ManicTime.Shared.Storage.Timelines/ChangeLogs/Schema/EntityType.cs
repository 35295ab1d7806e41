/*
 * Defines the entity types a change can concern, each with a name and a table name, and maps them
 * to and from their names in JSON.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ManicTime.Shared.Storage.Timelines.ChangeLogs.Schema
{
	/// <summary>
	/// What a change is about; one instance per type, so types compare by reference.
	/// </summary>
	[JsonConverter(typeof(EntityTypeJsonConverter))]
	public class EntityType
	{
		public EntityType(string name, string tableName)
		{
			Name = name;
			TableName = tableName;
		}

		public string Name { get; }

		public string TableName { get; }

		public override string ToString() => Name;
	}

	public static class EntityTypes
	{
		public static readonly EntityType Activity = new EntityType("Activity", "Activity");

		public static readonly EntityType Group = new EntityType("Group", "Group");

		public static readonly EntityType Folder = new EntityType("Folder", "Folder");

		public static readonly EntityType ActivityItem = new EntityType("ActivityItem", "ActivityItem");

		public static readonly EntityType[] All = { Activity, Group, Folder, ActivityItem };

		/// <summary>
		/// An unknown name throws ArgumentException, so reading JSON with an unlisted type fails
		/// rather than creating a new type.
		/// </summary>
		public static EntityType Get(string name) => All.FirstOrDefault(t => t.Name == name) ?? throw new ArgumentException("Unknown entity type: " + name);

		/// <summary>
		/// The test is on the table name prefix, so among the listed types only ActivityItem
		/// matches.
		/// </summary>
		public static bool IsActivityItem(this EntityType entityType) => entityType.TableName.StartsWith("ActivityItem");
	}

	public class EntityTypeJsonConverter : JsonConverter<EntityType>
	{
		/// <summary>
		/// Returns the shared instance, so reference comparison still holds after a JSON round
		/// trip.
		/// </summary>
		public override EntityType Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) => EntityTypes.Get(reader.GetString());

		public override void Write(Utf8JsonWriter writer, EntityType value, JsonSerializerOptions options) => writer.WriteStringValue(value.Name);
	}
}
