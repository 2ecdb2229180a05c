/*
 * Reads typed values from a settings JSON object. It deserializes with the shared serializer, so
 * enums are read from their names.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Shared.Json;

namespace Oblatix.ManicTime.Shared.AppSettings
{
    public class GlobalAppSettingsSnapshot
    {
        internal static readonly JsonSerializer Serializer = JsonSerializer.Create(JsonSettings.Default);
        internal readonly JObject Values;

        internal GlobalAppSettingsSnapshot(JObject values)
        {
            Values = values;
        }

        public T Get<T>(string key)
        {
            JToken token;
            // A missing key and an explicit JSON null both give default(T), for example 0 for
            // Get<int>.
            if (!Values.TryGetValue(key, out token) || token.Type == JTokenType.Null)
            {
                return default(T);
            }

            return token.ToObject<T>(Serializer);
        }
    }
}
