/*
 * Payload classes that are serialized into the local-store log. One class records a committed
 * change batch, with the change ids before and after the update. Two classes wrap batches of
 * commands or events, tagging each item with its runtime type name. Two empty classes mark where a
 * flush starts and ends.
 */
using System.Collections.Generic;
using System.Linq;
using ManicTime.Client.Tracker.TimelineCommandGenerators.Commands;
using Shared.Storage;
using Shared.Storage.Timelines.ChangeLogs;

namespace ManicTime.Client.Tracker.Storage.LocalStoreWriting.LocalStoreLogging
{
    public class ChangeBatchCommited
    {
        public string TimelineKey { get; set; }
        public RandomSequence LastChangeIdBeforeUpdate { get; set; }
        public RandomSequence LastChangeIdAfterUpdate { get; set; }
        public int LastEntityIdAfterUpdate { get; set; }
        public Change[] Changes { get; set; }

        /// <summary>
        /// Takes the values from the state when the object is built. Changes refers to the same
        /// array as the state, so later edits to that array also show here.
        /// </summary>
        public ChangeBatchCommited(LocalStoreChangeGeneratorTimelineState state)
        {
            TimelineKey = state.TimelineKey;
            LastChangeIdBeforeUpdate = state.LastChangeIdBeforeUpdate;
            LastChangeIdAfterUpdate = state.LastChangeIdAfterUpdate;
            LastEntityIdAfterUpdate = state.LastEntityIdAfterUpdate;
            Changes = state.Changes;
        }
    }

    public class CommandBatchCommand
    {
        public string CommandType { get; set; }
        public object Command { get; set; }
    }

    public class CommandBatchCreated
    {
        public string TimelineCommandType { get; set; }
        public CommandBatchCommand[] Commands { get; set; }

        public CommandBatchCreated(TimelineCommandType timelineCommandType, IEnumerable<object> commands)
        {
            // Stored as text from ToString, so the logged JSON carries a name rather than the
            // typed value.
            TimelineCommandType = timelineCommandType.ToString();
            // ToArray enumerates the commands once, at construction. A null item throws on
            // GetType. Name has no namespace, so two types that share a short name get the same
            // tag.
            Commands = commands.Select(c => new CommandBatchCommand
            {
                CommandType = c.GetType().Name,
                Command = c
            }).ToArray();
        }
    }

    public class EventBatchCreated
    {
        public EventBatchEvent[] Events { get; set; }

        public EventBatchCreated(IEnumerable<object> events)
        {
            // Built the same way as command batches: one pass, a null item throws, and the tag is
            // the short type name.
            Events = events.Select(e => new EventBatchEvent
            {
                EventType = e.GetType().Name,
                Event = e
            }).ToArray();
        }
    }

    public class EventBatchEvent
    {
        public string EventType { get; set; }
        public object Event { get; set; }
    }

    public class FlushEnded
    {
    }

    public class FlushStarted
    {
    }
}
