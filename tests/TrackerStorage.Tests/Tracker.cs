/*
 * Builds the program's container on a fresh temporary data folder, optionally seeded with
 * settings.json, registers the tracker's startup services and runs their start. Tests then queue
 * commands through the local store writer, flush them or stop the registry, and read back settings
 * entries, timeline changes and the log.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using ManicTime.Client.Timelines;
using ManicTime.Client.Tracker.LocalStoreWriting;
using ManicTime.Client.Tracker.Storage;
using ManicTime.Client.Tracker.Storage.Sp;
using ManicTime.Client.Tracker.TimelineCommandGenerators.Commands;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.StartupServices;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;

namespace TrackerStorage.Tests
{
    /// <summary>
    /// The program's own container on a new data folder, started as the start does.
    /// </summary>
    public class Tracker
    {
        public string DataFolder { get; }
        public IContainer Container { get; }
        public StartupServiceRegistry Registry { get; }
        public ITimelineService Store { get; }

        private Tracker(string settingsJson)
        {
            // A new GUID folder for each tracker keeps tests from sharing settings, store or log.
            DataFolder = Path.Combine(Path.GetTempPath(), "tracker-tests", Guid.NewGuid().ToString());
            Directory.CreateDirectory(DataFolder);
            // Without JSON, no settings file is written before the container is built.
            if (settingsJson != null)
            {
                File.WriteAllText(Path.Combine(DataFolder, "settings.json"), settingsJson);
            }

            Container = Program.BuildContainer(DataFolder);
            Registry = Container.Resolve<StartupServiceRegistry>();
            // Must come before Registry.StartAsync, which starts only the factories added by then.
            Registry.AddTrackerServices();
            Store = Container.Resolve<ITimelineService>();
        }

        public static async Task<Tracker> StartAsync(string settingsJson = null)
        {
            var tracker = new Tracker(settingsJson);
            await tracker.Registry.StartAsync(CancellationToken.None);
            return tracker;
        }

        public void Add(TimelineCommandType type, params object[] commands)
        {
            // Only queues the commands; they reach the store on FlushAsync or when the registry
            // stops.
            Container.Resolve<ILocalStoreWriter>().AddCommands(type, commands);
        }

        public Task RunAsync(TimelineCommandType type, params object[] commands)
        {
            Add(type, commands);
            return Container.Resolve<ILocalStoreWriter>().FlushAsync(CancellationToken.None);
        }

        public string TimelineKey(string schemaName)
        {
            // An exact, case-sensitive name match; Single throws when there is no entry or more
            // than one.
            return Container.Resolve<GlobalAppSettings>().GetSnapshot().GetLocalStoreTimelines().Single(t => t.SchemaName == schemaName).TimelineKey;
        }

        public async Task<Change[]> ChangesAsync(string schemaName)
        {
            return (await Store.GetNewChangesAsync(TimelineKey(schemaName), null, 1000, CancellationToken.None)).Changes;
        }

        public string Log()
        {
            // Throws if the log file has not been created.
            return File.ReadAllText(Path.Combine(DataFolder, "LocalStore.log"));
        }
    }
}
