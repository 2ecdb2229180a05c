/*
 * Pairs a timeline snapshot with the changes a query returned from it.
 */
using Shared.Storage.Timelines.ChangeLogs;

namespace Shared.Storage.Timelines
{
    public class TimelineChanges
    {
        public Timeline Timeline { get; }
        public Change[] Changes { get; }

        public TimelineChanges(Timeline timeline, Change[] changes)
        {
            Timeline = timeline;
            Changes = changes;
        }
    }
}
