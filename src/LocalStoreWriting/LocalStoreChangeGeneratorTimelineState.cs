/*
 * Captures the change id and entity id a timeline had before a batch, the batch's changes with the
 * entity key of each entity id, and the ids the timeline reaches once those changes are stored.
 */
using System.Collections.Generic;
using System.Linq;
using Shared.Storage;
using Shared.Storage.Timelines.ChangeLogs;

namespace ManicTime.Client.Tracker.Storage.LocalStoreWriting
{
    /// <summary>
    /// The changes that one command batch made on one timeline, ready to be stored.
    /// </summary>
    public class LocalStoreChangeGeneratorTimelineState
    {
        public string TimelineKey { get; }
        public RandomSequence LastChangeIdBeforeUpdate { get; }
        public int LastEntityIdBeforeUpdate { get; }
        public Change[] Changes { get; }
        public IReadOnlyDictionary<int, object> EntityKeyByEntityId { get; }
        public RandomSequence LastChangeIdAfterUpdate { get; }
        public int LastEntityIdAfterUpdate { get; }

        public LocalStoreChangeGeneratorTimelineState(string timelineKey, RandomSequence lastChangeIdBeforeUpdate, int lastEntityIdBeforeUpdate,
            Change[] changes, IReadOnlyDictionary<int, object> entityKeyByEntityId)
        {
            TimelineKey = timelineKey;
            LastChangeIdBeforeUpdate = lastChangeIdBeforeUpdate;
            LastEntityIdBeforeUpdate = lastEntityIdBeforeUpdate;
            Changes = changes;
            EntityKeyByEntityId = entityKeyByEntityId;
            // The changes are taken to be in creation order, so the last one holds the newest id;
            // with no changes the id from before is kept.
            LastChangeIdAfterUpdate = changes.Length > 0 ? changes.Last().ChangeId : lastChangeIdBeforeUpdate;
            // The highest of the changes' entity ids and the previous last id: a previous 10 with
            // changes on entities 4 and 12 gives 12, while changes only on 4 keep 10.
            LastEntityIdAfterUpdate = changes.Select(c => c.EntityId).Concat(new[] { lastEntityIdBeforeUpdate }).Max();
        }
    }
}
