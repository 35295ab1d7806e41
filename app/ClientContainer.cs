using System;
using Autofac;
using ManicTime.Client.Licensing;
using ManicTime.Client.Storage.Timelines;
using ManicTime.Client.TagCombinations.ServerTagCombinations;
using ManicTime.Client.Tracker.Storage.LocalStoreWriting;
using ManicTime.Client.Tracker.Storage.Sp;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.DeviceInformation;
using Oblatix.ManicTime.Shared.StartupServices;

namespace ManicTime.Client.App
{
	/// <summary>
	/// The program's container: every class the jobs need, over one data folder.
	/// </summary>
	public static class ClientContainer
	{
		public static IContainer Build(string dataFolder, Action<ContainerBuilder> configure = null)
		{
			var builder = new ContainerBuilder();
			builder.RegisterInstance(new GlobalAppSettings(dataFolder));
			builder.Register(c => c.Resolve<GlobalAppSettings>().GetSnapshot()).As<IGlobalAppSettingsSnapshot>();
			builder.RegisterType<DeviceInfoReader>().As<IDeviceInfoReader>().SingleInstance();
			builder.RegisterInstance(License.Changed);
			builder.RegisterModule<LocalStoreWritingModule>();

			// Local timeline store and index upkeep
			builder.RegisterType<ClientTimelineIndexUpdateService>().SingleInstance();
			builder.RegisterType<ClientTimelineIndexUpdateStartupService>().SingleInstance();

			// Server timeline synchronization

			// Tag-combination lists
			builder.RegisterType<ServerTagCombinationListSynchronizationScheduler>().SingleInstance();
			builder.RegisterType<ServerTagCombinationListSynchronizationSchedulerStartupService>().SingleInstance();

			// Tracker
			builder.RegisterType<SystemEventTrackingService>().SingleInstance();

			builder.RegisterType<StartupServiceRegistry>().SingleInstance();
			configure?.Invoke(builder);
			return builder.Build();
		}

		/// <summary>
		/// The startup services, in the order they start; they stop in reverse.
		/// </summary>
		public static StartupServiceRegistry AddStartupServices(StartupServiceRegistry registry)
		{
			registry
				.AddTrackerServices()
				.Add<ClientTimelineIndexUpdateStartupService>()
				.Add<ServerTagCombinationListSynchronizationSchedulerStartupService>();
			return registry;
		}
	}
}
