/*
 * Describes a timeline as an immutable snapshot: its key, schema, private change-log key,
 * committed change range and the highest entity id seen. TimelineService builds a new instance
 * after each batch of changes rather than mutating one, so callers holding an older snapshot keep
 * seeing old values.
 */
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace Shared.Storage.Timelines
{
    public class Timeline
    {
        public string TimelineKey { get; }
        public ChangeLogSchema Schema { get; }
        public string PrivateChangeLogKey { get; }
        public PrivateChangeLog PrivateChangeLog { get; }
        public int LastEntityId { get; }

        public Timeline(string timelineKey, ChangeLogSchema schema, string privateChangeLogKey, PrivateChangeLog privateChangeLog, int lastEntityId)
        {
            TimelineKey = timelineKey;
            Schema = schema;
            PrivateChangeLogKey = privateChangeLogKey;
            PrivateChangeLog = privateChangeLog;
            LastEntityId = lastEntityId;
        }

        public RandomSequence GetLastChangeId()
        {
            // Returns null until the timeline has any changes, because the committed range is null
            // until then.
            return PrivateChangeLog.CommitedRange?.To;
        }
    }

    public class PrivateChangeLog
    {
        public ChangeRange CommitedRange { get; }
        // Always null: this store never replaces a change log.
        public RandomSequence ContinuesFrom { get; }

        public PrivateChangeLog(ChangeRange commitedRange)
        {
            CommitedRange = commitedRange;
        }
    }

    public class ChangeRange
    {
        /// <summary>
        /// In TimelineService, From is the id of the first stored change and To is the id of the
        /// last, in the order the changes were added.
        /// </summary>
        public RandomSequence From { get; }
        public RandomSequence To { get; }

        public ChangeRange(RandomSequence from, RandomSequence to)
        {
            From = from;
            To = to;
        }
    }
}
