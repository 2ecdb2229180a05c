/*
 * Captures the application name and version text from a SystemInfo for a start log entry; the
 * version is null when the info has none.
 */
using Oblatix.ManicTime.Shared.SystemInformation;

namespace Oblatix.ManicTime.Shared.Logging.LogEntries
{
    public class StartLogEntry
    {
        public StartLogEntry(SystemInfo info)
        {
            ApplicationName = info.ApplicationName;
            ApplicationVersion = info.ApplicationVersion?.ToString();
        }

        public string ApplicationName { get; }

        public string ApplicationVersion { get; }
    }
}
