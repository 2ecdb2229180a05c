/*
 * Checks device takeover against a local HTTP server that serves a copy of data.json made for each
 * test. Each test starts a tracker whose settings point at that server and hold a Tags timeline
 * with home Mine. It then calls DeviceTakeoverService for an environment id and inspects the
 * settings file the tracker writes and the server's data file.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using ManicTime.Client.Synchronization;
using ManicTime.Client.Tracker.Storage.Synchronization.DeviceTakeover;
using ManicTime.Client.Tracker.TimelineCommandGenerators.Commands;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Shared.AppSettings;
using Xunit;

namespace TrackerStorage.Tests
{
    public class DeviceTakeoverTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own copy, which a POST
        /// to /api/environments rewrites.
        /// </summary>
        private readonly string _dataFile = Path.GetTempFileName();
        private readonly string _url;
        private readonly HttpListener _server;

        public DeviceTakeoverTests()
        {
            File.Copy(Path.Combine(AppContext.BaseDirectory, "data.json"), _dataFile, true);
            // Binding port 0 lets the system pick a free loopback port. The listener is then
            // stopped so the HTTP server can use that port.
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            _url = "http://127.0.0.1:" + ((IPEndPoint)port.LocalEndpoint).Port + "/";
            port.Stop();
            _server = ServerStandIn.ServerStandIn.Start(_dataFile, _url);
        }

        public void Dispose()
        {
            // Stopping the listener makes the server's accept loop return.
            _server.Stop();
        }

        private async Task<Tracker> StartAsync()
        {
            return await Tracker.StartAsync("{ \"server\": { \"Url\": \"" + _url + "\", \"Timelines\": [ { \"SchemaName\": \"ManicTime/Tags\", \"Home\": \"Mine\" } ] } }");
        }

        private static Task TakeoverAsync(Tracker tracker, string environmentId)
        {
            // Takeover uses the server settings currently in effect, read from a fresh snapshot.
            SettingsServer server = tracker.Container.Resolve<GlobalAppSettings>().GetSnapshot().GetServer();
            return tracker.Container.Resolve<DeviceTakeoverService>().TakeoverDeviceAsync(server, environmentId, CancellationToken.None);
        }

        [Fact]
        public async Task TakeoverMovesTrackingOntoTheOldDevicesTimelines()
        {
            var tracker = await StartAsync();
            await TakeoverAsync(tracker, "env-old");

            var settings = JObject.Parse(File.ReadAllText(Path.Combine(tracker.DataFolder, "settings.json")));
            var timelines = settings["localStore.timelines"].ToDictionary(t => (string)t["SchemaName"]);
            // The expected keys and sequences are those the server data holds for env-old.
            Assert.Equal("old-applications", (string)timelines["ManicTime/Applications"]["TimelineKey"]);
            Assert.Equal(17, (long)timelines["ManicTime/Applications"]["SyncedSequence"]);
            Assert.Equal(5, (long)timelines["ManicTime/Documents"]["SyncedSequence"]);
            Assert.Null(timelines["ManicTime/ComputerUsage"]["SyncedSequence"]);
            Assert.Equal(42, (long)settings["localStore.screenshotState"]["Sequence"]);
            Assert.True((bool)settings["server"]["PublishScreenshots"]);
            // The old device's Applications and Documents timelines, with home Default, come
            // before the Tags entry the tracker already had.
            Assert.Equal(new[] { "ManicTime/Applications/Default", "ManicTime/Documents/Default", "ManicTime/Tags/Mine" },
                settings["server"]["Timelines"].Select(t => t["SchemaName"] + "/" + t["Home"]));
            // The server sets ReplacedBy only after a successful POST to /api/environments.
            Assert.NotNull((string)JObject.Parse(File.ReadAllText(_dataFile))["Environments"].Single(e => (string)e["EnvironmentId"] == "env-old")["ReplacedBy"]);

            // An activity written after takeover must go to the ComputerUsage key now in settings.
            // Stopping the registry flushes it, and the log records that key.
            tracker.Add(TimelineCommandType.ComputerUsage, new CreateActivity { Activity = new Activity { Key = Guid.NewGuid(), StartTime = DateTimeOffset.Now, EndTime = DateTimeOffset.Now,
                TimelineDetails = new[] { new ActivityTimelineDetails { TimelineType = "ManicTime/ComputerUsage", GroupKey = "ManicTime/Active" } } } });
            await tracker.Registry.StopAsync(CancellationToken.None);
            Assert.Contains("\"TimelineKey\":\"" + timelines["ManicTime/ComputerUsage"]["TimelineKey"] + "\"", tracker.Log());
        }

        [Fact]
        public async Task TimelinesTheDeviceAlsoHasAreNotAddedTwice()
        {
            var tracker = await StartAsync();
            await TakeoverAsync(tracker, "env-other");
            // Ensuring the timelines after takeover must not add a second Applications entry.
            await tracker.Container.Resolve<ManicTime.Client.Timelines.ILocalStoreTimelineService>().GetTimelinesAsync(CancellationToken.None);

            var settings = JObject.Parse(File.ReadAllText(Path.Combine(tracker.DataFolder, "settings.json")));
            // The device's own lower-case entry is kept as it was, and no differently cased
            // duplicate is appended.
            Assert.Equal(new[] { "manictime/applications/Default", "ManicTime/Tags/Mine" },
                settings["server"]["Timelines"].Select(t => t["SchemaName"] + "/" + t["Home"]));
            // EndsWith matches the entry in either case, and Single fails if there are two.
            Assert.Equal("other-applications", (string)settings["localStore.timelines"].Single(t => ((string)t["SchemaName"]).EndsWith("pplications"))["TimelineKey"]);
        }

        [Fact]
        public async Task AnUnknownEnvironmentFailsAndLeavesTheSettings()
        {
            var tracker = await StartAsync();
            string settingsPath = Path.Combine(tracker.DataFolder, "settings.json");
            // Run first so the file read next already holds the local timeline entries.
            await tracker.Container.Resolve<ManicTime.Client.Timelines.ILocalStoreTimelineService>().GetTimelinesAsync(CancellationToken.None);
            string settings = File.ReadAllText(settingsPath);

            var e = await Assert.ThrowsAsync<HttpRequestException>(() => TakeoverAsync(tracker, "env-unknown"));
            Assert.Contains("404", e.Message);
            // A failed takeover must leave the settings text unchanged.
            Assert.Equal(settings, File.ReadAllText(settingsPath));
        }
    }
}
