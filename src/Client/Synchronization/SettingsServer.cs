/*
 * Holds the server URL, credentials, default headers, the timelines to publish and whether to
 * publish screenshots, and stores it in global app settings under the key "server". The object is
 * immutable: each Set method returns a copy with one value replaced and the rest carried over.
 */
using ManicTime.Client.ServerCommunication;
using Oblatix.ManicTime.Shared.AppSettings;
using System.Collections.Generic;

namespace ManicTime.Client.Synchronization
{
    public class SettingsServer
    {
        public string Url { get; }
        public ServerCredentials Credentials { get; }
        public Dictionary<string, string> DefaultRequestHeaders { get; }
        public SettingsServerTimeline[] Timelines { get; }
        public bool PublishScreenshots { get; }

        public SettingsServer(string url, ServerCredentials credentials, Dictionary<string, string> defaultRequestHeaders,
            SettingsServerTimeline[] timelines, bool publishScreenshots)
        {
            Url = url;
            Credentials = credentials;
            DefaultRequestHeaders = defaultRequestHeaders;
            // A null timeline array becomes an empty one, so Timelines is never null.
            Timelines = timelines ?? new SettingsServerTimeline[0];
            PublishScreenshots = publishScreenshots;
        }

        public SettingsServer SetTimelines(SettingsServerTimeline[] timelines)
        {
            // Passing null here also yields an empty array, through the constructor.
            return new SettingsServer(Url, Credentials, DefaultRequestHeaders, timelines, PublishScreenshots);
        }

        public SettingsServer SetPublishScreenshots(bool publishScreenshots)
        {
            return new SettingsServer(Url, Credentials, DefaultRequestHeaders, Timelines, publishScreenshots);
        }
    }

    public static class SettingsServerSettingsExtensions
    {
        private const string Key = "server";

        public static SettingsServer GetServer(this GlobalAppSettingsSnapshot settings)
        {
            // Unlike the local store timeline list, no default is put in place of a missing entry
            // here.
            return settings.Get<SettingsServer>(Key);
        }

        public static void SetServer(this GlobalAppSettingsUpdater updater, SettingsServer server)
        {
            updater.Set(Key, server);
        }
    }
}
