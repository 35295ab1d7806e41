/*
 * Registers the local store writing types with Autofac, with the timeline writer, timeline service
 * and sync scheduler as single instances.
 */
using Autofac;
using ManicTime.Client.Tracker.Storage.Sp.LocalStoreWriting;
using ManicTime.Client.Tracker.LocalStoreWriting;

namespace ManicTime.Client.Tracker.Storage.LocalStoreWriting
{
    public class LocalStoreWritingModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<LocalStoreChangeFactory>();
            builder.RegisterType<LocalStoreChangeGenerator>();
            // One singleton serves both registrations, so code asking for the concrete writer and
            // code asking for ILocalStoreWriter get the same object.
            builder.RegisterType<LocalStoreTimelineWriter>().AsSelf().As<ILocalStoreWriter>().SingleInstance();
            builder.RegisterType<TrackerTimelineService>().SingleInstance();
            builder.RegisterType<LocalStoreServerSynchronizationScheduler>().SingleInstance();
        }
    }
}
