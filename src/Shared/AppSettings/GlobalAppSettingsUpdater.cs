/*
 * Edits a private copy of the settings while holding the updater lock of GlobalAppSettings. Set
 * changes keys and CommitAsync saves them, and Get on the updater sees its own uncommitted edits.
 * Disposing releases the lock once, and any edits not committed by then are dropped.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Oblatix.ManicTime.Shared.AppSettings
{
    public class GlobalAppSettingsUpdater : GlobalAppSettingsSnapshot, IDisposable
    {
        private readonly GlobalAppSettings _settings;
        private bool _disposed;

        internal GlobalAppSettingsUpdater(GlobalAppSettings settings, JObject values)
            : base(values)
        {
            _settings = settings;
        }

        public void Set(string key, object value)
        {
            if (value == null)
            {
                // Removing the key rather than storing null makes later Get calls return
                // default(T).
                Values.Remove(key);
            }
            else
            {
                Values[key] = JToken.FromObject(value, Serializer);
            }
        }

        public Task CommitAsync(CancellationToken cancellationToken)
        {
            // Can be called more than once; each call writes the current state of the copy.
            return _settings.CommitAsync(Values, cancellationToken);
        }

        public void Dispose()
        {
            if (!_disposed)
            {
                _disposed = true;
                _settings.ReleaseUpdater();
            }
        }
    }
}
