/*
 * Declares a class that has no members.
 */
namespace Shared.Storage.Timelines
{
    public class TimelinePropertyUpdates
    {
    }
}
