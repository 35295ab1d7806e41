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
			builder.RegisterType<ManicTime.Shared.Storage.Timelines.TimelineService>().As<ManicTime.Shared.Storage.Timelines.ITimelineService, ManicTime.Shared.Storage.Timelines.Caching.ITimelineCache, IObservable<ManicTime.Shared.Storage.Timelines.TimelineSavedEvent>>().AsSelf().SingleInstance();
			builder.RegisterType<ManicTime.Shared.Storage.Timelines.TimelineLockService>().SingleInstance();
			builder.RegisterType<ManicTime.Shared.Storage.Timelines.TimelineIndexService>().As<ManicTime.Shared.Storage.Timelines.ITimelineIndexService>().SingleInstance();
			builder.RegisterType<ClientTimelineIndexUpdateService>().SingleInstance();
			builder.RegisterType<ClientTimelineIndexUpdateStartupService>().SingleInstance();

			// Server timeline synchronization
			builder.RegisterType<Synchronization.TimelineEnvironmentDatabase>().SingleInstance();
			builder.RegisterType<Storage.Synchronization.TimelineSynchronizationFactory>();
			builder.RegisterType<Storage.Synchronization.TimelineSynchronizationService>();
			builder.RegisterType<ServerSynchronizationService>().SingleInstance();
			builder.RegisterType<Synchronization.ServerSynchronizationScheduler>().SingleInstance();

			// Tag-combination lists
			builder.RegisterType<ManicTime.Client.ServerCommunication.ServerHttpClientFactory>().SingleInstance();
			builder.RegisterType<TagCombinations.TagCombinationListDatabase>().As<TagCombinations.ITagCombinationListDatabase>().SingleInstance();
			builder.RegisterType<ServerTagCombinationListService>().SingleInstance();
			builder.RegisterType<ServerTagCombinationListSynchronizationService>().SingleInstance();
			builder.RegisterInstance(System.Reactive.Observer.Create<ServerTagCombinationListSynchronizationStatusChanged>(s =>
			{
				if (s.Exception == null)
					Oblatix.ManicTime.Shared.Logging.ApplicationLog.WriteInfo($"Tag-combination list synchronization {s.ChangeType}.");
				else
					Oblatix.ManicTime.Shared.Logging.ApplicationLog.WriteError($"Tag-combination list synchronization failed: {s.Exception}");
			}));
			builder.RegisterType<ServerTagCombinationListSynchronizationScheduler>().SingleInstance();
			builder.RegisterType<ServerTagCombinationListSynchronizationSchedulerStartupService>().SingleInstance();

			// Tracker
			builder.RegisterType<EventTrackerStub.LineEventTracker>().AsSelf().As<Tracker.EventTracking.IEventTracker>().SingleInstance();
			builder.RegisterType<Tracker.TimelineCommandGenerators.AggregateTimelineCommandGenerator>();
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
