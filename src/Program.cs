/*
 * Builds an Autofac container rooted in a data folder, starts the tracker services through the
 * startup registry, runs one job, then stops them. With one argument the job feeds command batches
 * read line by line from standard input to the local store writer; with "takeover" and an
 * environment id it reads the server settings and takes over that device. The exit code is 0 on
 * success, 1 when start, the job or stop throws, and 2 for wrong arguments.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using ManicTime.Client.ServerCommunication;
using ManicTime.Client.Synchronization;
using ManicTime.Client.Tracker.LocalStoreWriting;
using ManicTime.Client.Tracker.Storage.LocalStoreWriting;
using ManicTime.Client.Tracker.Storage.LocalStoreWriting.LocalStoreLogging;
using ManicTime.Client.Tracker.Storage.Sp;
using ManicTime.Client.Tracker.Storage.Synchronization.DeviceTakeover;
using ManicTime.Client.Tracker.TimelineCommandGenerators.Commands;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Json;
using Oblatix.ManicTime.Shared.ServiceLocation;
using Oblatix.ManicTime.Shared.StartupServices;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.Locking;

namespace ManicTime.Client.Tracker.Storage
{
    /// <summary>
    /// The start: runs the tracking services on a data folder, reading command batches from
    /// standard input in place of the system-event tracker, or takes over a device.
    /// </summary>
    public static class Program
    {
        public static IContainer BuildContainer(string dataFolder)
        {
            var builder = new ContainerBuilder();
            builder.RegisterModule<LocalStoreWritingModule>();
            // Settings are kept in settings.json inside the data folder.
            builder.RegisterInstance(new GlobalAppSettings(Path.Combine(dataFolder, "settings.json")));
            builder.RegisterType<TimelineService>().As<ITimelineService>().SingleInstance();
            builder.RegisterType<TimelineLockService>().SingleInstance();
            builder.RegisterInstance(new LocalStoreLog(Path.Combine(dataFolder, "LocalStore.log"), Path.GetTempPath(), 10, 5));
            builder.RegisterType<AutofacServiceLocator>().As<IServiceLocator>();
            builder.RegisterType<StartupServiceRegistry>().SingleInstance();
            builder.RegisterType<SystemEventTrackingService>().SingleInstance();
            builder.RegisterType<ServerHttpClientFactory>().SingleInstance();
            // Registered with Autofac's default lifetime, so each resolve gets a new instance.
            builder.RegisterType<DeviceTakeoverService>();
            return builder.Build();
        }

        public static async Task<int> Main(string[] args)
        {
            // Accepts exactly one argument, or three with "takeover" second: "data takeover env1"
            // passes, while "data takeover" prints usage and returns 2.
            if (args.Length != 1 && (args.Length != 3 || args[1] != "takeover"))
            {
                Console.Error.WriteLine("Usage: <dataFolder> [takeover <environmentId>]");
                return 2;
            }

            // Creates the folder when it is missing, so the settings and log paths under it can be
            // written.
            Directory.CreateDirectory(args[0]);
            using (var container = BuildContainer(args[0]))
            {
                var registry = container.Resolve<StartupServiceRegistry>();
                // Services are added before StartAsync so the start covers them.
                registry.AddTrackerServices();
                try
                {
                    await registry.StartAsync(CancellationToken.None).ConfigureAwait(false);
                    try
                    {
                        if (args.Length == 3)
                        {
                            // Server settings come from a snapshot of the global settings taken at
                            // this point.
                            SettingsServer server = container.Resolve<GlobalAppSettings>().GetSnapshot().GetServer();
                            await container.Resolve<DeviceTakeoverService>().TakeoverDeviceAsync(server, args[2], CancellationToken.None).ConfigureAwait(false);
                        }
                        else
                        {
                            // Blocks reading until standard input ends; batches are only queued
                            // here, not written.
                            ReadCommandBatches(Console.In, container.Resolve<ILocalStoreWriter>());
                        }
                    }
                    finally
                    {
                        // Stop runs whether the job finished or threw.
                        await registry.StopAsync(CancellationToken.None).ConfigureAwait(false);
                    }
                }
                catch (Exception e)
                {
                    // Only the message is printed; the exception's type and stack are not shown.
                    Console.Error.WriteLine(e.Message);
                    return 1;
                }
            }

            return 0;
        }

        /// <summary>
        /// Each line is one batch in the form CommandBatchCreated logs; a line that can't be read
        /// is named on standard error and skipped.
        /// </summary>
        private static void ReadCommandBatches(TextReader reader, ILocalStoreWriter localStoreWriter)
        {
            // One serializer with the shared JSON settings converts every command on every line.
            var serializer = JsonSerializer.Create(JsonSettings.Default);
            string line;
            // lineNumber counts every line, blank ones too, so messages point at the right input
            // line.
            for (int lineNumber = 1; (line = reader.ReadLine()) != null; lineNumber++)
            {
                // Blank or whitespace-only lines are skipped without a message.
                if (line.Trim().Length == 0)
                {
                    continue;
                }

                try
                {
                    // Dates stay strings until read as DateTimeOffset, so their offsets are kept.
                    JObject batch = JObject.Load(new JsonTextReader(new StringReader(line)) { DateParseHandling = DateParseHandling.None });
                    // Each entry's CommandType names a class in the commands namespace and its
                    // Command object is converted to that type; "DeleteActivity" yields a
                    // DeleteActivity.
                    var commands = batch["Commands"].Select(c => c["Command"].ToObject(GetCommandType((string)c["CommandType"]), serializer)).ToArray();
                    localStoreWriter.AddCommands(batch["TimelineCommandType"].ToObject<TimelineCommandType>(serializer), commands);
                }
                catch (Exception e)
                {
                    // Any failure, such as a missing property or an unknown command type, skips
                    // the whole line, so none of its commands is queued.
                    Console.Error.WriteLine("Line " + lineNumber + " skipped: " + e.Message);
                }
            }
        }

        private static Type GetCommandType(string commandType)
        {
            // Looks the name up in the assembly holding CreateActivity, under that class's
            // namespace; "UpdateActivity" gives the UpdateActivity command class.
            Type type = typeof(CreateActivity).Assembly.GetType(typeof(CreateActivity).Namespace + "." + commandType);
            // An unknown name throws, which skips the line it came from.
            if (type == null)
            {
                throw new InvalidOperationException("Unknown command type: " + commandType);
            }

            return type;
        }
    }
}
