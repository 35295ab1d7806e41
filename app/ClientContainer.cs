/*
 * Builds the Autofac container for one data folder. It registers settings, device info, license
 * changes, local store writing, the timeline store and its index upkeep, server timeline
 * synchronization, tag-combination lists and the tracker. Most types are single instances, so
 * every consumer shares one TimelineService, one list database, and so on. The synchronization
 * factory, the synchronization service and the aggregate command generator are built anew on each
 * resolve. The optional configure callback runs after all the defaults, and AddStartupServices
 * then fills the registry in start order.
 */
using System;
using System.Reactive;
using Autofac;
using EventTrackerStub;
using ManicTime.Client.Licensing;
using ManicTime.Client.ServerCommunication;
using ManicTime.Client.Storage.Synchronization;
using ManicTime.Client.Storage.Timelines;
using ManicTime.Client.Synchronization;
using ManicTime.Client.TagCombinations;
using ManicTime.Client.TagCombinations.ServerTagCombinations;
using ManicTime.Client.Tracker.EventTracking;
using ManicTime.Client.Tracker.Storage.LocalStoreWriting;
using ManicTime.Client.Tracker.Storage.Sp;
using ManicTime.Client.Tracker.TimelineCommandGenerators;
using ManicTime.Shared.Storage.Timelines;
using ManicTime.Shared.Storage.Timelines.Caching;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.DeviceInformation;
using Oblatix.ManicTime.Shared.Logging;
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
			// Not a single instance: every resolve calls GetSnapshot again on the one shared
			// GlobalAppSettings.
			builder.Register(c => c.Resolve<GlobalAppSettings>().GetSnapshot()).As<IGlobalAppSettingsSnapshot>();
			builder.RegisterType<DeviceInfoReader>().As<IDeviceInfoReader>().SingleInstance();
			builder.RegisterInstance(License.Changed);
			builder.RegisterModule<LocalStoreWritingModule>();

			// Local timeline store and index upkeep
			builder.RegisterType<TimelineService>().As<ITimelineService, ITimelineCache, IObservable<TimelineSavedEvent>>().AsSelf().SingleInstance();
			builder.RegisterType<TimelineLockService>().SingleInstance();
			builder.RegisterType<TimelineIndexService>().As<ITimelineIndexService>().SingleInstance();
			builder.RegisterType<ClientTimelineIndexUpdateService>().SingleInstance();
			builder.RegisterType<ClientTimelineIndexUpdateStartupService>().SingleInstance();

			// Server timeline synchronization
			builder.RegisterType<TimelineEnvironmentDatabase>().SingleInstance();
			// No SingleInstance here or on the next line, so each resolve yields a new factory or
			// service.
			builder.RegisterType<TimelineSynchronizationFactory>();
			builder.RegisterType<TimelineSynchronizationService>();
			builder.RegisterType<ServerSynchronizationService>().SingleInstance();
			builder.RegisterType<ServerSynchronizationScheduler>().SingleInstance();

			// Tag-combination lists
			builder.RegisterType<ServerHttpClientFactory>().SingleInstance();
			builder.RegisterType<TagCombinationListDatabase>().As<ITagCombinationListDatabase>().SingleInstance();
			builder.RegisterType<ServerTagCombinationListService>().SingleInstance();
			builder.RegisterType<ServerTagCombinationListSynchronizationService>().SingleInstance();
			// Default status observer that writes to the application log. A caller that registers
			// another observer in configure gets theirs instead, because Autofac resolves the last
			// registration.
			builder.RegisterInstance(Observer.Create<ServerTagCombinationListSynchronizationStatusChanged>(s =>
			{
				if (s.Exception == null)
					ApplicationLog.WriteInfo($"Tag-combination list synchronization {s.ChangeType}.");
				else
					ApplicationLog.WriteError($"Tag-combination list synchronization failed: {s.Exception}");
			}));
			builder.RegisterType<ServerTagCombinationListSynchronizationScheduler>().SingleInstance();
			builder.RegisterType<ServerTagCombinationListSynchronizationSchedulerStartupService>().SingleInstance();

			// Tracker
			builder.RegisterType<LineEventTracker>().AsSelf().As<IEventTracker>().SingleInstance();
			builder.RegisterType<AggregateTimelineCommandGenerator>();
			builder.RegisterType<SystemEventTrackingService>().SingleInstance();

			builder.RegisterType<StartupServiceRegistry>().SingleInstance();
			// Runs last so that the caller's registrations take precedence over the defaults
			// above.
			configure?.Invoke(builder);
			return builder.Build();
		}

		/// <summary>
		/// The startup services, in the order they start; they stop in reverse.
		/// </summary>
		public static StartupServiceRegistry AddStartupServices(StartupServiceRegistry registry)
		{
			// The order here is the start order, and the registry stops the services in reverse.
			// The tracker services start first and stop last, and the tag-list scheduler starts
			// last and stops first.
			registry
				.AddTrackerServices()
				.Add<ClientTimelineIndexUpdateStartupService>()
				.Add<ServerTagCombinationListSynchronizationSchedulerStartupService>();
			return registry;
		}
	}
}
