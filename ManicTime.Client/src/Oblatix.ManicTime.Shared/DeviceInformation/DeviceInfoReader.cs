/*
 * Supplies a lasting device identity. The first call reads device.json in the data folder, or
 * creates a random id with the machine name and writes it there, and later calls return the cached
 * value.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Shared.DeviceInformation
{
	public interface IDeviceInfoReader
	{
		Task<DeviceInfo> GetDeviceInfoAsync(CancellationToken cancellationToken = default);
	}

	public class DeviceInfo
	{
		public string DeviceId { get; set; }

		public string DeviceName { get; set; }
	}

	/// <summary>
	/// Reads the device id from device.json in the data folder; the first read creates it.
	/// </summary>
	public class DeviceInfoReader : IDeviceInfoReader
	{
		private readonly string _path;
		private DeviceInfo _deviceInfo;

		public DeviceInfoReader(GlobalAppSettings appSettings)
		{
			_path = Path.Combine(appSettings.DataFolder, "device.json");
		}

		public Task<DeviceInfo> GetDeviceInfoAsync(CancellationToken cancellationToken = default)
		{
			// The lock makes concurrent first calls read or create the file only once.
			lock (_path)
			{
				if (_deviceInfo == null)
				{
					if (File.Exists(_path))
						_deviceInfo = JsonSerializer.Deserialize<DeviceInfo>(File.ReadAllText(_path));
					else
					{
						// The "N" format gives 32 hex digits without hyphens.
						_deviceInfo = new DeviceInfo { DeviceId = Guid.NewGuid().ToString("N"), DeviceName = Environment.MachineName };
						File.WriteAllText(_path, JsonSerializer.Serialize(_deviceInfo));
					}
				}
				// All work is synchronous, and the task is returned already completed.
				return Task.FromResult(_deviceInfo);
			}
		}
	}
}
