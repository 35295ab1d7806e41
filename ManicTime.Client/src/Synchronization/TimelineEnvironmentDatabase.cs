using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.SystemInformation;

namespace ManicTime.Client.Synchronization
{
	/// <summary>
	/// The home environment of each timeline replica, by timeline key, in timelineEnvironments.json
	/// of the data folder.
	/// </summary>
	public class TimelineEnvironmentDatabase
	{
		private readonly string _path;
		private readonly Dictionary<string, SystemEnvironment> _environments;

		public TimelineEnvironmentDatabase(GlobalAppSettings appSettings)
		{
			_path = Path.Combine(appSettings.DataFolder, "timelineEnvironments.json");
			_environments = File.Exists(_path)
				? JsonSerializer.Deserialize<Dictionary<string, SystemEnvironment>>(File.ReadAllText(_path), GlobalAppSettings.JsonOptions)
				: new Dictionary<string, SystemEnvironment>();
		}

		/// <summary>
		/// Null for a timeline whose home is this device.
		/// </summary>
		public SystemEnvironment Get(string timelineKey)
		{
			lock (_environments)
				return _environments.GetValueOrDefault(timelineKey);
		}

		/// <summary>
		/// A null environment removes the timeline's entry.
		/// </summary>
		public void Set(string timelineKey, SystemEnvironment homeEnvironment)
		{
			lock (_environments)
			{
				if (homeEnvironment == null)
					_environments.Remove(timelineKey);
				else
					_environments[timelineKey] = homeEnvironment;
				File.WriteAllText(_path, JsonSerializer.Serialize(_environments, GlobalAppSettings.JsonOptions));
			}
		}
	}
}
