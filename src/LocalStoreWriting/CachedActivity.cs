using Shared.Storage.Timelines.ChangeLogs;

namespace ManicTime.Client.Tracker.Storage.LocalStoreWriting
{
    /// <summary>
    /// An activity's last known change and its group key; a stale entry may no longer match the
    /// store.
    /// </summary>
    public class CachedActivity
    {
        public Change Change { get; }
        public string GroupKey { get; }
        public bool IsStale { get; }

        public CachedActivity(Change change, string groupKey)
            : this(change, groupKey, false)
        {
        }

        private CachedActivity(Change change, string groupKey, bool isStale)
        {
            Change = change;
            GroupKey = groupKey;
            IsStale = isStale;
        }

        public CachedActivity SetStale()
        {
            return new CachedActivity(Change, GroupKey, true);
        }
    }
}
