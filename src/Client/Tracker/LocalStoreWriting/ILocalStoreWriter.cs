/*
 * Contract for queuing tracker command batches tagged by timeline command type, and for writing
 * the queued batches to the local store when FlushAsync is called.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Client.Tracker.TimelineCommandGenerators.Commands;

namespace ManicTime.Client.Tracker.LocalStoreWriting
{
    public interface ILocalStoreWriter
    {
        void AddCommands(TimelineCommandType timelineCommandType, IEnumerable<object> commands);

        Task FlushAsync(CancellationToken cancellationToken);
    }
}
