/*
 * Takes over another device's environment on a server and rewrites local settings to continue its
 * data. TakeoverDeviceAsync first calls TakeoverEnvironmentAsync, which reads that environment's
 * timelines and the screenshot list and then asks the server to replace the environment. It then
 * pairs each local timeline with a remote one by schema name and builds the server's timeline list
 * and screenshot publishing flag. Finally it pauses system event tracking, if present, while
 * UpdateSettingsAsync writes everything through one settings updater, and restarts tracking
 * afterwards.
 */
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using ManicTime.Client.ServerCommunication;
using ManicTime.Client.ServerCommunication.V3.Resources;
using ManicTime.Client.Storage.ServerCommunication.V3.Resources;
using ManicTime.Client.Screenshots;
using ManicTime.Client.Synchronization;
using ManicTime.Client.Tracker.Storage.LocalStoreWriting;
using ManicTime.Client.Timelines;
using Shared.Storage;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ManicTime.Client.Tracker.Storage.Synchronization.DeviceTakeover
{
    public class DeviceTakeoverService
    {
        private readonly ServerHttpClientFactory _serverHttpClientFactory;
        private readonly SystemEventTrackingService _systemEventTrackingService;
        private readonly GlobalAppSettings _appSettings;
        private readonly ILocalStoreTimelineService _localStoreTimelineService;

        /// <summary>
        /// The tracking service is optional; when it is null, settings are rewritten without
        /// stopping or restarting tracking.
        /// </summary>
        public DeviceTakeoverService(ServerHttpClientFactory serverHttpClientFactory, GlobalAppSettings appSettings, ILocalStoreTimelineService localStoreTimelineService, SystemEventTrackingService systemEventTrackingService = null)
        {
            _serverHttpClientFactory = serverHttpClientFactory;
            _appSettings = appSettings;
            _localStoreTimelineService = localStoreTimelineService;
            _systemEventTrackingService = systemEventTrackingService;
        }

        public async Task TakeoverDeviceAsync(SettingsServer server, string replaceEnvironmentId, CancellationToken cancellationToken)
        {
            // All server calls, including the environment replacement, finish before any local
            // setting changes; a failed status throws here and leaves settings untouched.
            var (remoteEnvironmentTimelines, screenshotsResource) =
                await TakeoverEnvironmentAsync(server, replaceEnvironmentId, cancellationToken).ConfigureAwait(false);
            // Null when the server lists no screenshot environment with this id, which turns
            // screenshot publishing off and resets the local screenshot sequence to 0.
            var remoteScreenshotEnvironment = screenshotsResource.Environments
                .FirstOrDefault(e => e.EnvironmentId == replaceEnvironmentId);
            var localTimelines =
                await _localStoreTimelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);

            // Yields one entry per local timeline, matched to a remote timeline by
            // case-insensitive schema name, so local Foo pairs with remote foo and takes its key.
            var takeoverTimelines = localTimelines.Select(s =>
            {
                var remoteTimelineResource =
                    remoteEnvironmentTimelines.FirstOrDefault(t =>
                        t.Schema.Name.EqualsIgnoringCase(s.SchemaName));
                if (remoteTimelineResource == null)
                {
                    // No remote match, so the local timeline gets a fresh key and no synced
                    // sequence.
                    return TakeoverTimeline.CreateNewLocal(s.SchemaName);
                }
                else
                {
                    return TakeoverTimeline.CreateFromRemote(remoteTimelineResource);
                }
            }).ToArray();

            // Every remote timeline is listed with the default home, including schemas that have
            // no local timeline and so no takeover entry.
            var remoteSettingsTimelines =
                remoteEnvironmentTimelines.Select(t => new SettingsServerTimeline(t.Schema.Name, SettingsServerTimeline.DefaultHome)).ToList();

            // Requires a matching screenshot environment and at least one remote timeline;
            // evaluated before the tag adjustment below, so a kept tag entry alone does not enable
            // publishing.
            var publishScreenshots = remoteScreenshotEnvironment != null && remoteSettingsTimelines.Any();

            // A tag timeline already configured for this server is kept, in place of the remote
            // device's own tag entry if it lists one. SingleOrDefault throws if more than one tag
            // entry exists.
            var existingTagSettings =
                server.Timelines.SingleOrDefault(t => t.SchemaName.EqualsIgnoringCase(ChangeLogSchemas.Tag.Type.Name));
            if (existingTagSettings != null)
            {
                remoteSettingsTimelines.RemoveAll(t => t.SchemaName.EqualsIgnoringCase(ChangeLogSchemas.Tag.Type.Name));
                remoteSettingsTimelines.Add(existingTagSettings);
            }

            // The saved server entry lists only the remote device's timelines, plus the kept tag
            // entry if there was one.
            var updatedServer = server.SetTimelines(remoteSettingsTimelines.ToArray())
                .SetPublishScreenshots(publishScreenshots);

            // Tracking restarts in the finally block, so it resumes even when the settings update
            // throws.
            if (_systemEventTrackingService != null)
            {
                await _systemEventTrackingService.StopAsync(cancellationToken).ConfigureAwait(false);
            }
            try
            {
                await UpdateSettingsAsync(updatedServer, takeoverTimelines, remoteScreenshotEnvironment, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                if (_systemEventTrackingService != null)
                {
                    await _systemEventTrackingService.StartAsync(cancellationToken).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Runs three requests in order: the timelines for the replaced environment, the
        /// screenshots, then the environment post. A failed read throws before the post, so the
        /// environment is not replaced.
        /// </summary>
        private async Task<(V3TimelineResource[] timelines, ScreenshotsResource screenshotsResource)> TakeoverEnvironmentAsync(
            SettingsServer server, string replaceEnvironmentId, CancellationToken cancellationToken)
        {
            var httpClient = _serverHttpClientFactory.CreateHttpClient(server.Url, server.Credentials,
                server.DefaultRequestHeaders);

            var timelinesResponse = await httpClient.GetTimelinesAsync(
                null,
                true,
                replaceEnvironmentId,
                null, cancellationToken).ConfigureAwait(false);
            timelinesResponse.EnsureSuccessStatusCode();

            var screenshotsResponse = await httpClient.GetScreenshotsAsync(cancellationToken).ConfigureAwait(false);
            screenshotsResponse.EnsureSuccessStatusCode();

            var environmentPostResource = new V3EnvironmentPostResource()
            {
                ReplaceEnvironmentId = replaceEnvironmentId
            };

            var postEnvironmentResponse =
                await httpClient.PostEnvironmentsAsync(environmentPostResource, cancellationToken).ConfigureAwait(false);
            postEnvironmentResponse.EnsureSuccessStatusCode();

            // The whole screenshots resource is returned; the caller picks out the matching
            // environment.
            return(timelinesResponse.Resource.Timelines, screenshotsResponse.Resource);
        }

        private async Task UpdateSettingsAsync(SettingsServer server, TakeoverTimeline[] takeoverTimelines,
            ScreenshotEnvironment takeoverScreenshotEnvironment, CancellationToken cancellationToken)
        {
            // All changes are staged on the updater and written together by CommitAsync.
            using (var updater = await _appSettings.GetUpdaterAsync(cancellationToken).ConfigureAwait(false))
            {
                // Case-insensitive keys let each takeover entry overwrite an existing entry for
                // the same schema regardless of case; local entries with no takeover entry are
                // kept unchanged.
                var localStoreTimelines =
                    updater.GetLocalStoreTimelines().ToDictionary(t => t.SchemaName, t => t, StringComparer.OrdinalIgnoreCase);

                foreach (var t in takeoverTimelines)
                {
                    // The synced sequence comes from the remote timeline's last change id; a new
                    // local timeline has no remote timeline, so null is passed to Parse.
                    var syncedSequence = RandomSequence.Parse(t.RemoteTimeline?.LastChangeId)?.Sequence;
                    localStoreTimelines[t.SchemaName] =
                        LocalStoreTimeline.Create(t.SchemaName, t.TimelineKey, true, syncedSequence);
                }

                updater.SetLocalStoreTimelines(localStoreTimelines.Values.ToArray());

                // Starts from the remote environment's screenshot sequence, or 0 when there is
                // none.
                updater.SetLocalStoreScreenshotState(
                    new LocalStoreScreenshotState(takeoverScreenshotEnvironment?.Sequence ?? 0));

                updater.SetServer(server);

                await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Holds the key a local schema will use after takeover, plus the remote timeline it came
        /// from, if any.
        /// </summary>
        private class TakeoverTimeline
        {
            public string TimelineKey { get; }
            public string SchemaName { get; }
            public V3TimelineResource RemoteTimeline { get; }

            private TakeoverTimeline(string timelineKey, string schemaName, V3TimelineResource remoteTimeline)
            {
                TimelineKey = timelineKey;
                SchemaName = schemaName;
                RemoteTimeline = remoteTimeline;
            }

            public static TakeoverTimeline CreateFromRemote(V3TimelineResource remoteTimeline)
            {
                return new TakeoverTimeline(remoteTimeline.TimelineKey, remoteTimeline.Schema.Name, remoteTimeline);
            }

            public static TakeoverTimeline CreateNewLocal(string schemaName)
            {
                // A new GUID string becomes the key of a timeline the server does not have yet.
                return new TakeoverTimeline(Guid.NewGuid().ToString(), schemaName, null);
            }
        }
    }
}
