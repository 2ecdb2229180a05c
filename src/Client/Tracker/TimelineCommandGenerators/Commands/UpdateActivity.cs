/*
 * Command that updates an activity by key with optional start and end times and a CreateActivity
 * fallback.
 */
using System;

namespace ManicTime.Client.Tracker.TimelineCommandGenerators.Commands
{
    public class UpdateActivity
    {
        public Guid ActivityKey { get; set; }
        public DateTimeOffset? StartTime { get; set; }
        public DateTimeOffset? EndTime { get; set; }
        public CreateActivity CreateFallback { get; set; }
    }
}
