/*
 * Holds the screenshot sequence number kept for the local store, and writes it to the global app
 * settings under the key "localStore.screenshotState" through an updater extension.
 */
using Oblatix.ManicTime.Shared.AppSettings;

namespace ManicTime.Client.Screenshots
{
    public class LocalStoreScreenshotState
    {
        public long Sequence { get; }

        public LocalStoreScreenshotState(long sequence)
        {
            Sequence = sequence;
        }
    }

    public static class LocalStoreScreenshotStateSettingsExtensions
    {
        public static void SetLocalStoreScreenshotState(this GlobalAppSettingsUpdater updater, LocalStoreScreenshotState state)
        {
            updater.Set("localStore.screenshotState", state);
        }
    }
}
