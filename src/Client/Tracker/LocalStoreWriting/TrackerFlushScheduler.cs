/*
 * StartAsync creates a stop token and starts the loop without awaiting it; StopAsync cancels that
 * token, waits for the loop to end, then flushes. Without a prior start, StopAsync still flushes.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Logging;

namespace ManicTime.Client.Tracker.LocalStoreWriting
{
    /// <summary>
    /// Flushes the local store writer every minute while started, and once more on stop.
    /// </summary>
    public class TrackerFlushScheduler
    {
        private static readonly TimeSpan FlushInterval = TimeSpan.FromSeconds(60);

        private readonly ILocalStoreWriter _localStoreWriter;
        private CancellationTokenSource _stopTokenSource;
        private Task _loop;

        public TrackerFlushScheduler(ILocalStoreWriter localStoreWriter)
        {
            _localStoreWriter = localStoreWriter;
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            _stopTokenSource = new CancellationTokenSource();
            _loop = RunAsync(_stopTokenSource.Token);
            return Task.CompletedTask;
        }

        public async Task StopAsync(CancellationToken cancellationToken)
        {
            // No loop exists before a start or after a stop, so only the final flush runs.
            if (_loop != null)
            {
                _stopTokenSource.Cancel();
                await _loop.ConfigureAwait(false);
                _loop = null;
            }

            await _localStoreWriter.FlushAsync(cancellationToken).ConfigureAwait(false);
        }

        private async Task RunAsync(CancellationToken stopToken)
        {
            while (true)
            {
                try
                {
                    await Task.Delay(FlushInterval, stopToken).ConfigureAwait(false);
                    // The flush gets no token, so a stop never cuts a flush short; the loop ends
                    // at the next delay, which throws at once on the cancelled token.
                    await _localStoreWriter.FlushAsync(CancellationToken.None).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (stopToken.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception e)
                {
                    // Any other error, including a cancellation not caused by the stop token, is
                    // logged and the loop waits again, so one failed flush does not end later
                    // ones.
                    ApplicationLog.WriteError(e);
                }
            }
        }
    }
}
