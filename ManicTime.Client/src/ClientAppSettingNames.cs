/*
 * Names the "localStore.settingsMode" setting, which is read as a nullable int.
 */
using Oblatix.ManicTime.Shared;

namespace ManicTime.Client
{
	public static class ClientAppSettingNames
	{
		public static readonly AppSettingName<int?> LocalStoreSettingsMode = new AppSettingName<int?>("localStore.settingsMode");
	}
}
