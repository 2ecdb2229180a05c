/*
 * Command data naming an activity's timeline type, name and group, both by key and as a full
 * TimelineGroup.
 */
namespace ManicTime.Client.Tracker.TimelineCommandGenerators.Commands
{
    public class ActivityTimelineDetails
    {
        public string TimelineType { get; set; }
        public string Name { get; set; }
        public string GroupKey { get; set; }
        public TimelineGroup Group { get; set; }
    }
}
