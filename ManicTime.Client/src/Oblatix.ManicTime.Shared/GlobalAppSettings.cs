/*
 * Reads and writes settings.json in a data folder as a JSON tree. GetSnapshot parses the file once
 * into a snapshot that reads typed values by name with the shared options. SetSynchronization goes
 * back through Save, which re-reads the file, applies a change and writes the whole tree under the
 * same lock. A snapshot never sees later writes, including its own.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Client.Synchronization;
using Oblatix.ManicTime.Shared.AsyncHelpers;

namespace Oblatix.ManicTime.Shared
{
	/// <summary>
	/// The settings of one data folder, read from its settings.json; a snapshot holds the values
	/// as they were when it was taken.
	/// </summary>
	public class GlobalAppSettings
	{
		/// <summary>
		/// Web defaults give camelCase names and case-insensitive property matching when reading.
		/// Enums are written as their names, and output is indented.
		/// </summary>
		public static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web)
		{
			Converters = { new JsonStringEnumConverter() },
			WriteIndented = true,
		};

		private readonly string _path;

		public GlobalAppSettings(string dataFolder)
		{
			DataFolder = dataFolder;
			_path = Path.Combine(dataFolder, "settings.json");
		}

		public string DataFolder { get; }

		public IGlobalAppSettingsSnapshot GetSnapshot()
		{
			// This is the same lock Save takes, so in this process a read never overlaps a write.
			lock (_path)
			{
				// A missing file or a JSON null document gives an empty object, so every Get then
				// returns default. A document that is not an object makes AsObject throw.
				var root = File.Exists(_path) ? JsonNode.Parse(File.ReadAllText(_path))?.AsObject() : null;
				return new GlobalAppSettingsSnapshot(this, root ?? new JsonObject());
			}
		}

		public InstallationSettings GetInstalation()
		{
			// The cast holds because GetSnapshot always builds a GlobalAppSettingsSnapshot.
			return ((GlobalAppSettingsSnapshot)GetSnapshot()).GetInstallation();
		}

		internal void Save(Action<JsonObject> change)
		{
			lock (_path)
			{
				// The file is read again rather than taken from a snapshot, so values written
				// since then are kept.
				var root = File.Exists(_path) ? JsonNode.Parse(File.ReadAllText(_path))?.AsObject() ?? new JsonObject() : new JsonObject();
				change(root);
				File.WriteAllText(_path, root.ToJsonString(JsonOptions));
			}
		}
	}

	public interface IGlobalAppSettingsSnapshot
	{
		T Get<T>(string name);

		T Get<T>(AppSettingName<T> name);

		string LogsDir();

		string TempDir();

		SettingsServer GetServer();

		Task<SettingsServer> RetryingGetServerAsync();

		Task SetSynchronization(ServerSynchronizationSettings serverSynchronizationSettings, InstallationSynchronizationSettings installationSynchronizationSettings);
	}

	public class AppSettingName<T>
	{
		public AppSettingName(string name)
		{
			Name = name;
		}

		public string Name { get; }
	}

	internal class GlobalAppSettingsSnapshot : IGlobalAppSettingsSnapshot
	{
		private readonly GlobalAppSettings _settings;
		private readonly JsonObject _root;

		public GlobalAppSettingsSnapshot(GlobalAppSettings settings, JsonObject root)
		{
			_settings = settings;
			_root = root;
		}

		public T Get<T>(string name)
		{
			var node = _root[name];
			// The indexer gives null both for a missing property and for a JSON null, and either
			// case returns default(T).
			return node == null ? default : node.Deserialize<T>(GlobalAppSettings.JsonOptions);
		}

		public T Get<T>(AppSettingName<T> name) => Get<T>(name.Name);

		/// <summary>
		/// CreateDirectory makes the folder when it is missing and returns the existing one
		/// otherwise. LogsDir and TempDir return the full path.
		/// </summary>
		public string LogsDir() => Directory.CreateDirectory(Path.Combine(_settings.DataFolder, "logs")).FullName;

		public string TempDir() => Directory.CreateDirectory(Path.Combine(_settings.DataFolder, "temp")).FullName;

		/// <summary>
		/// The configured server, or null; its timelines are the installation's synchronized ones.
		/// </summary>
		public SettingsServer GetServer()
		{
			var server = Get<SettingsServer>("server");
			if (server != null)
				server.Timelines = GetInstallation().GetSynchronizationSettings().Timelines.ToArray();
			return server;
		}

		public async Task<SettingsServer> RetryingGetServerAsync()
		{
			SettingsServer server = null;
			// The delegate assigns server, so the method returns the value from the last run.
			await Try.RepeatedlyAsync(() => Task.FromResult(server = GetServer()), CancellationToken.None).ConfigureAwait(false);
			return server;
		}

		public Task SetSynchronization(ServerSynchronizationSettings serverSynchronizationSettings, InstallationSynchronizationSettings installationSynchronizationSettings)
		{
			_settings.Save(root =>
			{
				// Without a server object no server synchronization is stored. The installation
				// node is always replaced by one that holds only Synchronization.
				var server = root["server"]?.AsObject();
				if (server != null)
					server["synchronization"] = JsonSerializer.SerializeToNode(serverSynchronizationSettings, GlobalAppSettings.JsonOptions);
				root["installation"] = JsonSerializer.SerializeToNode(new InstallationSettings { Synchronization = installationSynchronizationSettings }, GlobalAppSettings.JsonOptions);
			});
			return Task.CompletedTask;
		}

		internal InstallationSettings GetInstallation()
		{
			// Missing installation or synchronization nodes are filled with empty objects, so
			// callers can read Timelines without null checks.
			var installation = Get<InstallationSettings>("installation") ?? new InstallationSettings();
			installation.Synchronization ??= new InstallationSynchronizationSettings();
			return installation;
		}
	}
}
