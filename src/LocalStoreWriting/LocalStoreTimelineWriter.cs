/*
 * AddCommands copies commands into a queue only while storage is enabled; FlushAsync drains that
 * queue under a lock taken through the change generator. For each batch the generator returns one
 * state per timeline: its changes go to the timeline service, the timeline that comes back
 * replaces the old one in a local array so the next batch builds on it, and the state is committed
 * back to the generator. Each step is written to the local store log.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Client.Tracker.LocalStoreWriting;
using ManicTime.Client.Tracker.Storage.LocalStoreWriting.LocalStoreLogging;
using ManicTime.Client.Tracker.TimelineCommandGenerators.Commands;
using Oblatix.ManicTime.Shared.Logging;
using Shared.Storage.Timelines;

namespace ManicTime.Client.Tracker.Storage.LocalStoreWriting
{
    /// <summary>
    /// Queues tracker command batches and, on each flush, turns them into changes written to the
    /// local store, in the order they came.
    /// </summary>
    public class LocalStoreTimelineWriter : ILocalStoreWriter
    {
        private readonly LocalStoreChangeGenerator _changeGenerator;
        private readonly ITimelineService _timelineService;
        private readonly LocalStoreLog _localStoreLog;
        private readonly ConcurrentQueue<Tuple<TimelineCommandType, object[]>> _batches = new ConcurrentQueue<Tuple<TimelineCommandType, object[]>>();
        /// <summary>
        /// Volatile so AddCommands on another thread sees the flag StartAsync sets.
        /// </summary>
        private volatile bool _storageEnabled;

        public LocalStoreTimelineWriter(LocalStoreChangeGenerator changeGenerator, ITimelineService timelineService, LocalStoreLog localStoreLog)
        {
            _changeGenerator = changeGenerator;
            _timelineService = timelineService;
            _localStoreLog = localStoreLog;
        }

        public Task StartAsync(bool storageEnabled, CancellationToken cancellationToken)
        {
            _storageEnabled = storageEnabled;
            // A restart, as after a device takeover, may meet other timeline keys.
            _changeGenerator.InvalidateCache();
            // The log calls are not awaited, so start, stop, queuing and flushing don't wait on
            // logging.
            _localStoreLog.AddStartAsync();
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            _localStoreLog.AddStopAsync();
            return Task.CompletedTask;
        }

        public void AddCommands(TimelineCommandType timelineCommandType, IEnumerable<object> commands)
        {
            // While storage is disabled, commands are dropped, not kept for later.
            if (!_storageEnabled)
            {
                return;
            }

            // ToArray takes a snapshot, so later changes to the caller's sequence don't reach the
            // queued batch.
            var batch = Tuple.Create(timelineCommandType, commands.ToArray());
            _batches.Enqueue(batch);
            _localStoreLog.AddAsync(LogEntryType.Info, new CommandBatchCreated(batch.Item1, batch.Item2));
        }

        public async Task FlushAsync(CancellationToken cancellationToken)
        {
            // An empty queue skips the lock and all log entries.
            if (_batches.IsEmpty)
            {
                return;
            }

            _localStoreLog.AddAsync(LogEntryType.Info, new FlushStarted());
            using (var timelineLock = await _changeGenerator.LockAndGetTimelinesForUpdateAsync(cancellationToken).ConfigureAwait(false))
            {
                // A copy, so the replacements below stay local to this flush.
                Timeline[] timelines = timelineLock.Timelines.ToArray();
                Tuple<TimelineCommandType, object[]> batch;
                // A batch leaves the queue when taken; when one fails, the later ones stay queued.
                while (_batches.TryDequeue(out batch))
                {
                    var states = await _changeGenerator.CreateChangesByTimelineKeyAsync(timelines, batch.Item1, batch.Item2, cancellationToken).ConfigureAwait(false);
                    foreach (var state in states)
                    {
                        Timeline timeline = await _timelineService.AddChangesAsync(state.TimelineKey, state.Changes, cancellationToken).ConfigureAwait(false);
                        // Later batches then start from the new last ids; a key missing from the
                        // array makes FindIndex return -1 and the assignment throw.
                        timelines[Array.FindIndex(timelines, t => t.TimelineKey == state.TimelineKey)] = timeline;
                        // Committed only after the timeline service returned, so the generator
                        // follows what was stored.
                        _changeGenerator.CommitTimelineState(timeline, state);
                        _localStoreLog.AddAsync(LogEntryType.Info, new ChangeBatchCommited(state));
                    }
                }
            }

            // Not logged when an exception leaves the loop, since it comes after the using block.
            _localStoreLog.AddAsync(LogEntryType.Info, new FlushEnded());
        }
    }
}
