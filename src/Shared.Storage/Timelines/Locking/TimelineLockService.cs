/*
 * Serializes updates to timelines by giving each timeline key its own single-slot semaphore,
 * created on first use and kept for the service's lifetime. LockAndGetTimelinesForUpdateAsync
 * takes the semaphores for all requested keys, reads each timeline from ITimelineService while
 * holding them, and hands both to a MultiTimelineLock. The caller must dispose that lock to let
 * others in. If a wait times out, a wait is cancelled or a fetch fails, the semaphores already
 * taken are released before the exception propagates.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Timelines.Locking
{
    public class TimelineLockService
    {
        private readonly ITimelineService _timelineService;
        private readonly ConcurrentDictionary<string, SemaphoreSlim> _semaphores = new ConcurrentDictionary<string, SemaphoreSlim>();

        public TimelineLockService(ITimelineService timelineService)
        {
            _timelineService = timelineService;
        }

        public async Task<MultiTimelineLock> LockAndGetTimelinesForUpdateAsync(string[] timelineKeys, TimeSpan timeout, CancellationToken cancellationToken)
        {
            // One deadline for all waits; a fixed key order avoids deadlocks.
            DateTime deadline = DateTime.UtcNow + timeout;
            var taken = new List<SemaphoreSlim>();
            try
            {
                foreach (string key in timelineKeys.OrderBy(k => k, StringComparer.Ordinal))
                {
                    var semaphore = _semaphores.GetOrAdd(key, k => new SemaphoreSlim(1, 1));
                    // Each wait gets only what is left of the shared timeout. With 5 seconds and 3
                    // spent on the first key, the second key waits at most 2. Once the deadline
                    // has passed the wait is zero, which only tries the semaphore without
                    // blocking.
                    TimeSpan remaining = deadline - DateTime.UtcNow;
                    if (!await semaphore.WaitAsync(remaining < TimeSpan.Zero ? TimeSpan.Zero : remaining, cancellationToken).ConfigureAwait(false))
                    {
                        throw new TimeoutException("Timed out locking " + key);
                    }

                    taken.Add(semaphore);
                }

                // Timelines are returned in the caller's key order, not in the sorted locking
                // order.
                var timelines = new Timeline[timelineKeys.Length];
                for (int i = 0; i < timelineKeys.Length; i++)
                {
                    timelines[i] = await _timelineService.GetTimelineAsync(timelineKeys[i], cancellationToken).ConfigureAwait(false);
                }

                return new MultiTimelineLock(timelines, taken);
            }
            catch
            {
                taken.ForEach(s => s.Release());
                throw;
            }
        }
    }
}
