/*
 * Keeps every timeline in a dictionary by key. Each entry holds an append-only list of changes and
 * a map from entity type and id to that entity's latest change. Every method runs synchronously
 * under the lock and returns a completed task; the cancellation tokens are never consulted.
 * GetTimelineAsync returns null for an unknown key, while the methods that go through WithTimeline
 * throw. Queries copy their matches into arrays before leaving the lock, so callers never see
 * later additions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace Shared.Storage.Timelines
{
    // In memory; one lock guards all timelines.
    public class TimelineService : ITimelineService
    {
        private readonly object _lock = new object();
        private readonly Dictionary<string, StoredTimeline> _timelines = new Dictionary<string, StoredTimeline>();

        public Task<Timeline> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken)
        {
            lock (_lock)
            {
                StoredTimeline t;
                return Task.FromResult(_timelines.TryGetValue(timelineKey, out t) ? t.Timeline : null);
            }
        }

        public Task<Timeline> CreateTimelineAsync(string timelineKey, ChangeLogSchema schema, CancellationToken cancellationToken)
        {
            lock (_lock)
            {
                // Adding a key that already exists throws, because Dictionary.Add rejects
                // duplicates. A new timeline gets a fresh GUID as its change-log key, no committed
                // range and a last entity id of 0.
                var timeline = new Timeline(timelineKey, schema, Guid.NewGuid().ToString(), new PrivateChangeLog(null), 0);
                _timelines.Add(timelineKey, new StoredTimeline { Timeline = timeline });
                return Task.FromResult(timeline);
            }
        }

        public Task<Timeline> AddChangesAsync(string timelineKey, IEnumerable<Change> changes, CancellationToken cancellationToken)
        {
            return WithTimeline(timelineKey, t =>
            {
                var old = t.Timeline;
                int lastEntityId = old.LastEntityId;
                // The changes are enumerated inside the lock in the given order, so a later change
                // for the same entity replaces the earlier one in LastChanges.
                foreach (var change in changes)
                {
                    t.Changes.Add(change);
                    t.LastChanges[Tuple.Create(change.EntityType, change.EntityId)] = change;
                    // Example: with LastEntityId 4 and changes for entities 7 and 2, the new value
                    // is 7.
                    lastEntityId = Math.Max(lastEntityId, change.EntityId);
                }

                var range = t.Changes.Count == 0 ? null : new ChangeRange(t.Changes[0].ChangeId, t.Changes.Last().ChangeId);
                // A new Timeline replaces the stored one, so snapshots handed out earlier keep
                // their old range and last entity id.
                t.Timeline = new Timeline(old.TimelineKey, old.Schema, old.PrivateChangeLogKey, new PrivateChangeLog(range), lastEntityId);
                return t.Timeline;
            });
        }

        public Task<int?> GetEntityIdByEntityKeyAsync(string timelineKey, string entityType, string entityKey, CancellationToken cancellationToken)
        {
            return WithTimeline(timelineKey, t => t.FindLive(entityType, entityKey)?.EntityId);
        }

        public Task<Change> GetLastChangeByEntityKeyAsync(string timelineKey, string entityType, string entityKey, CancellationToken cancellationToken)
        {
            return WithTimeline(timelineKey, t => t.FindLive(entityType, entityKey));
        }

        public Task<TimelineChanges> GetChangesAsync(string timelineKey, long fromSequence, long toSequence, int maxCount, CancellationToken cancellationToken)
        {
            // Example: from 10 to 20 returns sequences 11 through 20, at most maxCount of them, in
            // stored order.
            return GetChanges(timelineKey, c => c.ChangeId.Sequence > fromSequence && c.ChangeId.Sequence <= toSequence, maxCount);
        }

        public Task<TimelineChanges> GetChangesAsync(string timelineKey, RandomSequence[] changeIds, CancellationToken cancellationToken)
        {
            // Matching uses RandomSequence.Equals, so both the random part and the sequence must
            // agree.
            return GetChanges(timelineKey, c => changeIds.Contains(c.ChangeId), int.MaxValue);
        }

        public Task<TimelineChanges> GetNewChangesAsync(string timelineKey, RandomSequence afterChangeId, int maxCount, CancellationToken cancellationToken)
        {
            // A null afterChangeId returns changes from the start. Otherwise only the sequence is
            // compared, and the random part is ignored.
            return GetChanges(timelineKey, c => afterChangeId == null || c.ChangeId.Sequence > afterChangeId.Sequence, maxCount);
        }

        public Task<bool> TimelineContainsChangeAsync(string timelineKey, RandomSequence changeId, CancellationToken cancellationToken)
        {
            return WithTimeline(timelineKey, t => t.Changes.Any(c => c.ChangeId.Equals(changeId)));
        }

        private Task<TimelineChanges> GetChanges(string timelineKey, Func<Change, bool> predicate, int maxCount)
        {
            return WithTimeline(timelineKey, t => new TimelineChanges(t.Timeline, t.Changes.Where(predicate).Take(maxCount).ToArray()));
        }

        private Task<T> WithTimeline<T>(string timelineKey, Func<StoredTimeline, T> func)
        {
            lock (_lock)
            {
                // The indexer throws KeyNotFoundException for a key that was never created.
                return Task.FromResult(func(_timelines[timelineKey]));
            }
        }

        private class StoredTimeline
        {
            public Timeline Timeline;
            public readonly List<Change> Changes = new List<Change>();
            /// <summary>
            /// Holds the latest change for each entity type and id pair, deletes included; FindLive
            /// skips the deletes.
            /// </summary>
            public readonly Dictionary<Tuple<string, int>, Change> LastChanges = new Dictionary<Tuple<string, int>, Change>();

            // The live entity of that type whose "key" value is entityKey.
            public Change FindLive(string entityType, string entityKey)
            {
                // Scans every entity's latest change. The "key" value is compared with
                // object.Equals, so a stored value that is not a string never matches. If several
                // entities match, the first in dictionary order is returned.
                return LastChanges.Values.FirstOrDefault(c => c.EntityType == entityType && c.ChangeType != ChangeType.Delete
                    && Equals(c.NewValues.GetValueOrDefault<object>("key", null), entityKey));
            }
        }
    }
}
