/*
 * Declares the TrackerFlushSchedulerPauser class, which has no members.
 */
namespace ManicTime.Client.Tracker.LocalStoreWriting
{
    public class TrackerFlushSchedulerPauser
    {
    }
}
