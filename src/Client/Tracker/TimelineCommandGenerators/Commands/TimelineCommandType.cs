/*
 * Tells which kind of timeline a command batch is for.
 */
namespace ManicTime.Client.Tracker.TimelineCommandGenerators.Commands
{
    public enum TimelineCommandType
    {
        Activity,
        ComputerUsage
    }
}
