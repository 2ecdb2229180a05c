/*
 * Declares one operation that builds timeline property updates from a timeline and an array of its
 * changes.
 */
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;

namespace ManicTime.Client.Tracker.Storage.LocalStoreWriting
{
    public interface ICommitingPropertyUpdatesHandler
    {
        TimelinePropertyUpdates CreatePropertyUpdates(Timeline timeline, Change[] changes);
    }
}
