/*
 * Holds a name and a version string exactly as given, for a stop log entry.
 */
namespace Oblatix.ManicTime.Shared.Logging.LogEntries
{
    public class StopLogEntry
    {
        public StopLogEntry(string name, string version)
        {
            Name = name;
            Version = version;
        }

        public string Name { get; }

        public string Version { get; }
    }
}
