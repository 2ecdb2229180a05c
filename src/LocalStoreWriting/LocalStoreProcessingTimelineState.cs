/*
 * Seeds its counters from a timeline's last change id and last entity id, then hands out
 * increasing ids as changes are generated. AddChange keeps each change in order and indexes it by
 * entity id and, by entity type, as the latest change of its activity or as the change of its
 * group key. The lookups let later commands in the same batch find activities and groups made
 * earlier, before anything is stored.
 */
using System.Collections.Generic;
using System.Linq;
using Shared.Storage;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace ManicTime.Client.Tracker.Storage.LocalStoreWriting
{
    /// <summary>
    /// One timeline's working state while a command batch is turned into changes: the new
    /// changes, the next ids, and the latest known change of each activity and group.
    /// </summary>
    public class LocalStoreProcessingTimelineState
    {
        /// <summary>
        /// Every change id this state creates carries this private change log key.
        /// </summary>
        private readonly string _changeLogKey;
        private readonly List<Change> _changes = new List<Change>();
        private readonly Dictionary<int, object> _entityKeysByEntityIds = new Dictionary<int, object>();
        private readonly Dictionary<int, Change> _lastChangesByActivityIds = new Dictionary<int, Change>();
        private readonly Dictionary<string, Change> _groupChangesByGroupKeys = new Dictionary<string, Change>();
        private long _lastSequence;
        private int _lastEntityId;

        public string TimelineKey { get; }
        public ChangeLogSchema TimelineSchema { get; }
        public RandomSequence LastChangeIdBeforeUpdate { get; }
        public int LastEntityIdBeforeUpdate { get; }

        public bool ContainsChanges
        {
            get { return _changes.Count > 0; }
        }

        public LocalStoreProcessingTimelineState(Timeline timeline)
        {
            _changeLogKey = timeline.PrivateChangeLogKey;
            TimelineKey = timeline.TimelineKey;
            TimelineSchema = timeline.Schema;
            LastChangeIdBeforeUpdate = timeline.GetLastChangeId();
            LastEntityIdBeforeUpdate = timeline.LastEntityId;
            // With no previous change the sequence starts at 0, so the first id made has sequence
            // 1.
            _lastSequence = LastChangeIdBeforeUpdate?.Sequence ?? 0;
            _lastEntityId = timeline.LastEntityId;
        }

        public RandomSequence UpdateLastChangeId()
        {
            // Incremented before use, so no id repeats an earlier one: a last sequence of 41 gives
            // 42, then 43.
            _lastSequence++;
            return new RandomSequence(_changeLogKey, _lastSequence);
        }

        public int UpdateLastEntityId()
        {
            // Pre-increment returns the new id: a last entity id of 7 gives 8.
            return ++_lastEntityId;
        }

        public void AddChange(Change change, object entityKey)
        {
            _changes.Add(change);
            // A later change to the same entity overwrites its key.
            _entityKeysByEntityIds[change.EntityId] = entityKey;
            if (change.EntityType == EntityTypes.Activity)
            {
                _lastChangesByActivityIds[change.EntityId] = change;
            }
            else if (change.EntityType == EntityTypes.Group)
            {
                // For a group change the entity key must be a non-null string; any other type
                // fails the cast.
                _groupChangesByGroupKeys[(string)entityKey] = change;
            }
        }

        public Change[] GetChanges()
        {
            return _changes.ToArray();
        }

        public Dictionary<int, object> GetEntityKeysByEntityIds()
        {
            // Returns a copy, as GetChanges does, so later AddChange calls don't alter what the
            // caller holds.
            return new Dictionary<int, object>(_entityKeysByEntityIds);
        }

        public object GetEntityKeyByEntityId(int entityId)
        {
            object entityKey;
            return _entityKeysByEntityIds.TryGetValue(entityId, out entityKey) ? entityKey : null;
        }

        public void SetLastChangeByActivityId(int activityId, Change change)
        {
            // Unlike AddChange, this marks a change as latest without adding it to the changes to
            // be stored.
            _lastChangesByActivityIds[activityId] = change;
        }

        public Change GetLastChangeByActivityId(int activityId)
        {
            Change change;
            return _lastChangesByActivityIds.TryGetValue(activityId, out change) ? change : null;
        }

        public IEnumerable<Change> GetLastActivityChanges()
        {
            // Ordered by change sequence, not by activity id, and copied to an array.
            return _lastChangesByActivityIds.Values.OrderBy(c => c.ChangeId.Sequence).ToArray();
        }

        public void SetGroupChange(string groupKey, Change change)
        {
            // A null change forgets the group key but leaves any entity key mapping in place.
            if (change == null)
            {
                _groupChangesByGroupKeys.Remove(groupKey);
                return;
            }

            _groupChangesByGroupKeys[groupKey] = change;
            // Unlike the removal path, this also maps the change's entity id back to the group
            // key, still without adding the change to the list.
            _entityKeysByEntityIds[change.EntityId] = groupKey;
        }

        public bool TryGetGroupChangeByGroupKey(string groupKey, out Change change)
        {
            return _groupChangesByGroupKeys.TryGetValue(groupKey, out change);
        }
    }
}
