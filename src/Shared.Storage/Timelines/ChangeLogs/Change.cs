/*
 * Models one immutable change-log entry for an entity: its id, its kind, the entity type and id,
 * the values after the change and the earlier values it replaced. A New change is built with
 * CreateNew. Each later Update or Delete is derived from the entity's previous change through its
 * instance methods, which carry the entity type and id forward. Values are compared with
 * EntityValues.ValuesEqual, so byte arrays count as equal by content.
 */
using System;
using System.Linq;

namespace Shared.Storage.Timelines.ChangeLogs
{
    public class Change
    {
        public RandomSequence ChangeId { get; }
        public ChangeType ChangeType { get; }
        public string EntityType { get; }
        public int EntityId { get; }
        public EntityValues NewValues { get; }
        public EntityValues OldValues { get; }

        private Change(RandomSequence changeId, ChangeType changeType, string entityType, int entityId, EntityValues newValues, EntityValues oldValues)
        {
            ChangeId = changeId;
            ChangeType = changeType;
            EntityType = entityType;
            EntityId = entityId;
            NewValues = newValues;
            OldValues = oldValues;
        }

        public static Change CreateNew(RandomSequence changeId, string entityType, int entityId, EntityValues values)
        {
            return new Change(changeId, ChangeType.New, entityType, entityId, values, new EntityValues());
        }

        public Change CreateUpdate(RandomSequence changeId, EntityValues newValues)
        {
            // Old values hold the earlier values of the keys that were changed or removed.
            var oldValues = NewValues.Where(kv => !newValues.ContainsKey(kv.Key) || !EntityValues.ValuesEqual(kv.Value, newValues[kv.Key]));
            // Example: with NewValues {a:1, b:2} and newValues {a:1, b:3, c:4}, OldValues becomes
            // {b:2}; the added key c contributes nothing because it had no earlier value.
            return new Change(changeId, ChangeType.Update, EntityType, EntityId, newValues, new EntityValues(oldValues.ToArray()));
        }

        public Change CreateUpdate(Func<RandomSequence> changeIdFactory, EntityValues newValues)
        {
            // This returns null only when newValues has exactly the same keys with equal values.
            // In that case changeIdFactory is never called, so no id is taken for an update that
            // changes nothing.
            if (newValues.Count == NewValues.Count && newValues.All(kv => NewValues.ContainsKey(kv.Key) && EntityValues.ValuesEqual(NewValues[kv.Key], kv.Value)))
            {
                return null;
            }

            return CreateUpdate(changeIdFactory(), newValues);
        }

        public Change CreateDelete(RandomSequence changeId)
        {
            // A delete repeats the last known values as NewValues and records no old values.
            return new Change(changeId, ChangeType.Delete, EntityType, EntityId, NewValues, new EntityValues());
        }
    }
}
