/*
 * Stores an entity's named values as a read-only dictionary that is filled only through its
 * constructors, with helpers for typed reads, merging and comparison. ValuesEqual is the equality
 * Change uses to work out which values an update altered.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Shared.Storage.Timelines.ChangeLogs
{
    public class EntityValues : ReadOnlyDictionary<string, object>
    {
        /// <summary>
        /// Entries are copied into a fresh dictionary in order, so a key given twice keeps its last
        /// value.
        /// </summary>
        public EntityValues(params KeyValuePair<string, object>[] values) : base(new Dictionary<string, object>())
        {
            foreach (var kv in values)
            {
                Dictionary[kv.Key] = kv.Value;
            }
        }

        public static EntityValues CreateNonNullValues(params KeyValuePair<string, object>[] values)
        {
            // Entries whose value is null are dropped, so those keys are absent rather than
            // present with null.
            return new EntityValues(values.Where(kv => kv.Value != null).ToArray());
        }

        public T GetValue<T>(string key)
        {
            // Throws when the key is missing or when the stored value is not a T.
            return (T)this[key];
        }

        public T GetValueOrDefault<T>(string key, T defaultValue)
        {
            object value;
            return TryGetValue(key, out value) ? (T)value : defaultValue;
        }

        /// <summary>
        /// The other dictionary's entries come last, so on a shared key its value wins: {a:1, b:2}
        /// with {b:3} gives {a:1, b:3}.
        /// </summary>
        public EntityValues AddOrReplaceWith(EntityValues other)
        {
            return new EntityValues(this.Concat(other).ToArray());
        }

        public static bool ValuesEqual(object a, object b)
        {
            // Byte arrays compare by content; anything else falls back to object.Equals, so two
            // nulls are equal.
            return a is byte[] && b is byte[] ? ((byte[])a).SequenceEqual((byte[])b) : Equals(a, b);
        }
    }
}
