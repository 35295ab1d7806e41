/*
 * Describes where a change was made. GetCurrent fills in the machine and user names, SystemInfo
 * derives a system id from them, and CreateCurrent joins that id with the device id into the
 * environment Id.
 */
using System;
using Oblatix.ManicTime.Shared.DeviceInformation;

namespace Oblatix.ManicTime.Shared.SystemInformation
{
	/// <summary>
	/// The device, system and user a change was made in; Id names that environment.
	/// </summary>
	public class SystemEnvironment
	{
		public string Id { get; set; }

		public string DeviceId { get; set; }

		public string SystemId { get; set; }

		public string MachineName { get; set; }

		public string UserName { get; set; }

		public static SystemEnvironment GetCurrent()
		{
			return new SystemEnvironment { MachineName = Environment.MachineName, UserName = Environment.UserName };
		}

		public static SystemEnvironment CreateCurrent(SystemInfo systemInfo, DeviceInfo deviceInfo)
		{
			var environment = GetCurrent();
			environment.SystemId = systemInfo.SystemId;
			environment.DeviceId = deviceInfo.DeviceId;
			// For example, device "d1" and system "PC:user" give "d1/PC:user".
			environment.Id = $"{deviceInfo.DeviceId}/{systemInfo.SystemId}";
			return environment;
		}
	}

	public class SystemInfo
	{
		public string SystemId { get; private set; }

		public static SystemInfo Current => GetSystemInfo(SystemEnvironment.GetCurrent());

		public static SystemInfo GetSystemInfo(SystemEnvironment environment)
		{
			// The machine name and the user name are joined by a colon, so the same user on
			// another machine gets another id.
			return new SystemInfo { SystemId = $"{environment.MachineName}:{environment.UserName}" };
		}
	}
}
