/*
 * Registers the local-store writing types with the Autofac container.
 */
using Autofac;

namespace ManicTime.Client.Tracker.Storage.LocalStoreWriting
{
    public class LocalStoreWritingModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            // Registered without SingleInstance, so each resolution gets a new factory or
            // generator.
            builder.RegisterType<LocalStoreChangeFactory>();
            builder.RegisterType<LocalStoreChangeGenerator>();

            // One shared writer instance resolves under both the interface and the concrete type.
            // SystemEventTrackingService depends on the concrete type.
            builder.RegisterType<LocalStoreTimelineWriter>().As<Tracker.LocalStoreWriting.ILocalStoreWriter>().As<LocalStoreTimelineWriter>().SingleInstance();
            builder.RegisterType<Tracker.LocalStoreWriting.TrackerFlushScheduler>().SingleInstance();
            builder.RegisterType<Tracker.LocalStoreWriting.TrackerFlushSchedulerPauser>().SingleInstance();
            builder.RegisterType<Sp.LocalStoreWriting.TrackerTimelineService>().As<ManicTime.Client.Timelines.ILocalStoreTimelineService>().As<Sp.LocalStoreWriting.TrackerTimelineService>().SingleInstance();
        }
    }
}
