/*
 * Settings come first. EnsureSettingsAsync adds an entry with a new GUID key for each tracked
 * schema that lacks one. EnsureTimelinesExistAsync then looks up each entry's key in the store and
 * creates any timeline that is missing. GetTimelinesAsync reruns this on every call and maps the
 * results back to their settings entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Client.Timelines;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Shared.Storage;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace ManicTime.Client.Tracker.Storage.Sp.LocalStoreWriting
{
    /// <summary>
    /// Keeps the tracker's timelines (Applications, Documents, ComputerUsage) in the settings and
    /// in the local store.
    /// </summary>
    public class TrackerTimelineService : ILocalStoreTimelineService
    {
        /// <summary>
        /// This order fixes the order of the returned timelines and of the settings entries added
        /// for missing schemas.
        /// </summary>
        private static readonly ChangeLogSchema[] TrackedSchemas = { ChangeLogSchemas.Applications, ChangeLogSchemas.Documents, ChangeLogSchemas.ComputerUsage };

        private readonly ITimelineService _timelineService;
        private readonly GlobalAppSettings _appSettings;

        public TrackerTimelineService(ITimelineService timelineService, GlobalAppSettings appSettings)
        {
            _timelineService = timelineService;
            _appSettings = appSettings;
        }

        public async Task<LocalStoreTimeline[]> GetTimelinesAsync(CancellationToken cancellationToken)
        {
            Timeline[] timelines = await EnsureTimelinesExistAsync(cancellationToken).ConfigureAwait(false);
            LocalStoreTimeline[] settings = _appSettings.GetSnapshot().GetLocalStoreTimelines();
            // Each timeline is matched to the settings entry with the same key; First throws if
            // the snapshot has none.
            return timelines.Select(t => settings.First(s => s.TimelineKey == t.TimelineKey)).ToArray();
        }

        public async Task<Timeline[]> EnsureTimelinesExistAsync(CancellationToken cancellationToken)
        {
            LocalStoreTimeline[] settings = await EnsureSettingsAsync(cancellationToken).ConfigureAwait(false);
            var timelines = new List<Timeline>();
            foreach (ChangeLogSchema schema in TrackedSchemas)
            {
                // EnsureSettingsAsync has just left an entry for every tracked schema, so each
                // lookup here finds one.
                string timelineKey = settings.First(s => s.SchemaName.EqualsIgnoringCase(schema.Type.Name)).TimelineKey;
                // A key with no timeline in the store, such as one just added to settings, gets a
                // new timeline.
                Timeline timeline = await _timelineService.GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false)
                    ?? await CreateTimelineAsync(timelineKey, schema, cancellationToken).ConfigureAwait(false);
                timelines.Add(timeline);
            }

            return timelines.ToArray();
        }

        private async Task<LocalStoreTimeline[]> EnsureSettingsAsync(CancellationToken cancellationToken)
        {
            // Reading, changing and committing all go through one updater, which is disposed at
            // the end even when nothing was missing.
            using (var updater = await _appSettings.GetUpdaterAsync(cancellationToken).ConfigureAwait(false))
            {
                LocalStoreTimeline[] settings = updater.GetLocalStoreTimelines();
                // Example: with only an Applications entry stored, Documents and ComputerUsage
                // each get a new entry keyed by a fresh GUID string.
                LocalStoreTimeline[] missing = TrackedSchemas
                    .Where(schema => settings.All(s => !s.SchemaName.EqualsIgnoringCase(schema.Type.Name)))
                    .Select(schema => LocalStoreTimeline.Create(schema.Type.Name, Guid.NewGuid().ToString(), true, null))
                    .ToArray();
                // When nothing is missing there is no commit, and the settings are left untouched.
                if (missing.Length == 0)
                {
                    return settings;
                }

                // Existing entries stay first and keep their keys; new ones are appended.
                settings = settings.Concat(missing).ToArray();
                updater.SetLocalStoreTimelines(settings);
                await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
                return settings;
            }
        }

        private async Task<Timeline> CreateTimelineAsync(string timelineKey, ChangeLogSchema schema, CancellationToken cancellationToken)
        {
            Timeline timeline = await _timelineService.CreateTimelineAsync(timelineKey, schema, cancellationToken).ConfigureAwait(false);
            // Documents start with their two folders, ComputerUsage with its two groups.
            string[] entityKeys = schema == ChangeLogSchemas.Documents ? new[] { "ManicTime/WebSites", "ManicTime/Files" }
                : schema == ChangeLogSchemas.ComputerUsage ? new[] { "ManicTime/Active", "ManicTime/Away" } : new string[0];
            string entityType = schema == ChangeLogSchemas.Documents ? EntityTypes.Folder : EntityTypes.Group;
            // Entity ids and change sequences both count from 1 in key order, and the sequence
            // uses the timeline's private change-log key. The name is the text after the first
            // slash, so prefix/Files gives Files; a key without a slash keeps its whole text.
            Change[] changes = entityKeys.Select((key, i) => Change.CreateNew(new RandomSequence(timeline.PrivateChangeLogKey, i + 1), entityType, i + 1,
                new EntityValues(new KeyValuePair<string, object>("key", key), new KeyValuePair<string, object>("name", key.Substring(key.IndexOf('/') + 1))))).ToArray();
            // Applications gets no seed changes, so it is returned as created; otherwise the
            // timeline returned after adding the changes is used.
            return changes.Length == 0 ? timeline : await _timelineService.AddChangesAsync(timelineKey, changes, cancellationToken).ConfigureAwait(false);
        }
    }
}
