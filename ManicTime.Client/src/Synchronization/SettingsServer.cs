/*
 * Types that settings.json holds for a sync server and the timelines synchronized with it.
 * SettingsServer comes from the "server" node. Its Timelines and Credentials are left out of JSON,
 * and Timelines is filled from the installation settings when read through a snapshot.
 * SettingsServerTimeline serves both as a rule (schema name and home) and, once Include sets the
 * key, schema id and encryption, as one concrete timeline.
 */
using System.Collections.Generic;
using System.Net;
using System.Text.Json.Serialization;

namespace ManicTime.Client.Synchronization
{
	public enum SettingsServerType
	{
		OfflineAndWeb,

		Web,
	}

	public enum TimelineHome
	{
		Device,

		Server,
	}

	/// <summary>
	/// A server from the settings; Timelines are the timelines this installation synchronizes
	/// with it.
	/// </summary>
	public class SettingsServer
	{
		public string Id { get; set; }

		public string Url { get; set; }

		public SettingsServerType ServerType { get; set; }

		public bool IsSyncPaused { get; set; }

		public string UserName { get; set; }

		public string Password { get; set; }

		/// <summary>
		/// JSON without headers leaves an empty dictionary here.
		/// </summary>
		public Dictionary<string, string> DefaultRequestHeaders { get; set; } = new Dictionary<string, string>();

		public ServerSynchronizationSettings Synchronization { get; set; }

		[JsonIgnore]
		public NetworkCredential Credentials => UserName == null ? null : new NetworkCredential(UserName, Password);

		[JsonIgnore]
		public SettingsServerTimeline[] Timelines { get; set; } = new SettingsServerTimeline[0];

		public ServerSynchronizationSettings GetSynchronizationSettings() => Synchronization;
	}

	/// <summary>
	/// A synchronized timeline, or in the server's synchronization settings the rule that picks
	/// the timelines of a schema and home.
	/// </summary>
	public class SettingsServerTimeline
	{
		public string SchemaName { get; set; }

		public TimelineHome Home { get; set; }

		public string TimelineKey { get; set; }

		public string SchemaId { get; set; }

		public bool Encrypted { get; set; }

		/// <summary>
		/// Before Include sets a key, the schema name stands in, so rules are keyed by schema.
		/// </summary>
		public string GetUniqueKey() => TimelineKey ?? SchemaName;

		/// <summary>
		/// String == is ordinal and case-sensitive, and the home must match as well.
		/// </summary>
		public bool Includes(string schemaName, TimelineHome home) => SchemaName == schemaName && Home == home;

		public void Include(string timelineKey, string schemaId, bool encrypted)
		{
			TimelineKey = timelineKey;
			SchemaId = schemaId;
			Encrypted = encrypted;
		}
	}

	public class ServerSynchronizationSettings
	{
		public List<SettingsServerTimeline> Timelines { get; set; } = new List<SettingsServerTimeline>();
	}

	public class InstallationSynchronizationSettings
	{
		public List<SettingsServerTimeline> Timelines { get; set; } = new List<SettingsServerTimeline>();

		public void Add(SettingsServerTimeline timeline)
		{
			// A null timeline is ignored.
			if (timeline != null)
				Timelines.Add(timeline);
		}
	}

	public class InstallationSettings
	{
		public InstallationSynchronizationSettings Synchronization { get; set; }

		public InstallationSynchronizationSettings GetSynchronizationSettings() => Synchronization;
	}
}
