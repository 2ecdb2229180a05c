/*
 * Holds the timelines that TimelineLockService fetched, together with the semaphores it took for
 * them. Dispose releases each semaphore once, and then clears the list so that a second Dispose
 * releases nothing.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Shared.Storage.Timelines.Locking
{
    public class MultiTimelineLock : IDisposable
    {
        private readonly List<SemaphoreSlim> _semaphores;

        public Timeline[] Timelines { get; }

        public MultiTimelineLock(Timeline[] timelines, List<SemaphoreSlim> semaphores)
        {
            Timelines = timelines;
            _semaphores = semaphores;
        }

        public void Dispose()
        {
            foreach (var semaphore in _semaphores)
            {
                semaphore.Release();
            }

            _semaphores.Clear();
        }
    }
}
