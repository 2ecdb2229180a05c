/*
 * Command that deletes the activity identified by its key.
 */
using System;

namespace ManicTime.Client.Tracker.TimelineCommandGenerators.Commands
{
    public class DeleteActivity
    {
        public Guid ActivityKey { get; set; }
    }
}
