/*
 * Keeps application settings as a JSON object loaded from one file and shares it in two ways.
 * GetSnapshot wraps the current object for reading without locks. GetUpdaterAsync hands out one
 * updater at a time, and each updater edits a private deep copy. Committing writes that copy to
 * the file and then publishes a fresh clone as the current object, so snapshots taken earlier keep
 * the old values. The updater must be disposed; disposal calls ReleaseUpdater and lets the next
 * waiting caller proceed.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Oblatix.ManicTime.Shared.AppSettings
{
    public class GlobalAppSettings
    {
        private readonly string _filePath;
        private readonly SemaphoreSlim _updaterLock = new SemaphoreSlim(1, 1);
        // Never changed once published: updaters work on copies.
        private volatile JObject _values;

        public GlobalAppSettings(string filePath)
        {
            _filePath = Path.GetFullPath(filePath);
            _values = new JObject();
            if (File.Exists(_filePath))
            {
                // Date parsing is turned off, so date-like strings stay strings and are written
                // back unchanged.
                using (var reader = new JsonTextReader(new StreamReader(_filePath)) { DateParseHandling = DateParseHandling.None })
                {
                    _values = JObject.Load(reader);
                }
            }
        }

        public GlobalAppSettingsSnapshot GetSnapshot()
        {
            return new GlobalAppSettingsSnapshot(_values);
        }

        public async Task<GlobalAppSettingsUpdater> GetUpdaterAsync(CancellationToken cancellationToken)
        {
            await _updaterLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            // The semaphore stays taken until the updater is disposed, so a second caller waits
            // here until then.
            return new GlobalAppSettingsUpdater(this, (JObject)_values.DeepClone());
        }

        internal async Task CommitAsync(JObject values, CancellationToken cancellationToken)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath));
            // If the write throws, _values is not replaced and readers keep the previous settings.
            await File.WriteAllTextAsync(_filePath, values.ToString(Formatting.Indented), cancellationToken).ConfigureAwait(false);
            // Cloning again keeps later Set calls on the same updater from reaching what readers
            // see.
            _values = (JObject)values.DeepClone();
        }

        internal void ReleaseUpdater()
        {
            _updaterLock.Release();
        }
    }
}
