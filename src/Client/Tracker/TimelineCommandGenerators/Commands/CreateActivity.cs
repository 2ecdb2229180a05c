/*
 * Command that creates an activity, carrying its key, per-timeline details, start and end times
 * with offsets, and remote client address.
 */
using System;

namespace ManicTime.Client.Tracker.TimelineCommandGenerators.Commands
{
    public class CreateActivity
    {
        public Activity Activity { get; set; }
    }

    public class Activity
    {
        public Guid Key { get; set; }
        public ActivityTimelineDetails[] TimelineDetails { get; set; }
        public DateTimeOffset StartTime { get; set; }
        public DateTimeOffset EndTime { get; set; }
        public string RemoteClientAddress { get; set; }
    }
}
