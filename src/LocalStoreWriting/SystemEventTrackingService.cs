/*
 * A startup service that starts the local-store timeline writer and then the flush scheduler, and
 * stops them in the opposite order.
 */
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.StartupServices;
using ManicTime.Client.Tracker.LocalStoreWriting;

namespace ManicTime.Client.Tracker.Storage.LocalStoreWriting
{
    public class SystemEventTrackingService : IStartupService
    {
        private readonly LocalStoreTimelineWriter _localStoreTimelineWriter;
        private readonly TrackerFlushScheduler _trackerFlushScheduler;

        /// <summary>
        /// Read once, in the constructor, so a settings change takes effect only when the service
        /// is created again.
        /// </summary>
        private readonly bool _storageEnabled;

        public SystemEventTrackingService(LocalStoreTimelineWriter localStoreTimelineWriter,
            TrackerFlushScheduler trackerFlushScheduler, GlobalAppSettings appSettings)
        {
            _localStoreTimelineWriter = localStoreTimelineWriter;
            _trackerFlushScheduler = trackerFlushScheduler;

            // A missing setting counts as enabled.
            _storageEnabled = appSettings.GetSnapshot().Get<bool?>("tracking.localStore.enabled") ?? true;
        }

        public async Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
        {
            // The writer is started even when storage is disabled, and the flag is passed to it.
            // The scheduler starts only after the writer's start has completed.
            await _localStoreTimelineWriter.StartAsync(_storageEnabled, cancellationToken).ConfigureAwait(false);
            await _trackerFlushScheduler.StartAsync(cancellationToken).ConfigureAwait(false);
            return StartupServiceStartResult.Success;
        }

        public async Task StopAsync(CancellationToken cancellationToken)
        {
            // Stopping reverses the start order: the scheduler stops first, then the writer.
            await _trackerFlushScheduler.StopAsync(cancellationToken).ConfigureAwait(false);
            await _localStoreTimelineWriter.StopAsync(cancellationToken).ConfigureAwait(false);
        }
    }
}
