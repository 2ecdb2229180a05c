/*
 * Describes one local store timeline by schema name, key, enabled flag and an optional synced
 * sequence, and keeps the whole array of them in global app settings under the key
 * "localStore.timelines".
 */
using Oblatix.ManicTime.Shared.AppSettings;

namespace ManicTime.Client.Timelines
{
    public class LocalStoreTimeline
    {
        public string SchemaName { get; }
        public string TimelineKey { get; }
        public bool Enabled { get; }
        public long? SyncedSequence { get; }

        public LocalStoreTimeline(string schemaName, string timelineKey, bool enabled, long? syncedSequence)
        {
            SchemaName = schemaName;
            TimelineKey = timelineKey;
            Enabled = enabled;
            SyncedSequence = syncedSequence;
        }

        public static LocalStoreTimeline Create(string schemaName, string timelineKey, bool enabled, long? syncedSequence)
        {
            // Only forwards its arguments to the constructor.
            return new LocalStoreTimeline(schemaName, timelineKey, enabled, syncedSequence);
        }
    }

    public static class LocalStoreTimelineSettingsExtensions
    {
        private const string Key = "localStore.timelines";

        public static LocalStoreTimeline[] GetLocalStoreTimelines(this GlobalAppSettingsSnapshot settings)
        {
            // A missing entry reads as an empty array, so callers can iterate without a null
            // check.
            return settings.Get<LocalStoreTimeline[]>(Key) ?? new LocalStoreTimeline[0];
        }

        public static void SetLocalStoreTimelines(this GlobalAppSettingsUpdater updater, LocalStoreTimeline[] timelines)
        {
            // Replaces the whole array under the key; there is no update of a single timeline.
            updater.Set(Key, timelines);
        }
    }
}
