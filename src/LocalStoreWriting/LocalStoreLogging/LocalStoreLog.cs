/*
 * Writes log entries as text lines to an asynchronous rolling file, or does nothing when no size
 * limit is configured. Start and stop entries are built from the current system information and go
 * through the same AddAsync path.
 */
using Oblatix.ManicTime.Shared.Json;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Logging.LogEntries;
using Oblatix.ManicTime.Shared.SystemInformation;
using Newtonsoft.Json;

namespace ManicTime.Client.Tracker.Storage.LocalStoreWriting.LocalStoreLogging
{
    public class LocalStoreLog
    {
        private readonly AsyncRollingFile _file;

        public LocalStoreLog(string filePath, string tempPath, int maxFileSizeInMb, int maxOldFileCount)
        {
            // A size of zero or less leaves _file null, which turns every later AddAsync call into
            // a no-op.
            if (maxFileSizeInMb > 0)
            {
                _file = new AsyncRollingFile(filePath, 7, maxOldFileCount, maxFileSizeInMb, tempPath, ApplicationLog.WriteError);
            }
        }

        public void AddStartAsync()
        {
            AddAsync(LogEntryType.Info, CreateStart());
        }

        public void AddStopAsync()
        {
            AddAsync(LogEntryType.Info, CreateStop());
        }

        public void AddAsync(LogEntryType level, object entry)
        {
            if (_file == null || entry == null)
            {
                return;
            }

            // Each entry becomes one formatted line: the level, the entry's type name, and the
            // entry serialized to JSON with the shared settings, ended by CRLF.
            _file.AppendAsync($"{ApplicationLogLineFormatter.FormatLine(level, null, entry.GetType().Name, JsonConvert.SerializeObject(entry, JsonSettings.Default))}\r\n");
        }

        private StopLogEntry CreateStop()
        {
            return new StopLogEntry(SystemInfo.Current.ApplicationName, SystemInfo.Current.ApplicationVersion.ToString());
        }

        private StartLogEntry CreateStart()
        {
            return new StartLogEntry(SystemInfo.Current);
        }
    }
}
