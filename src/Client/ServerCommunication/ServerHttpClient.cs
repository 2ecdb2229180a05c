/*
 * Sends requests to server API paths relative to the HttpClient's base address and wraps each
 * answer in a ServerResponse. Every public method builds an HttpRequestMessage and hands it to
 * SendAsync, which disposes both request and response, reads and deserializes the JSON body only
 * on a success status, and otherwise leaves the resource at its default. A failing status does not
 * throw here; callers check it through the returned ServerResponse.
 */
using ManicTime.Client.ServerCommunication.V3.Resources;
using ManicTime.Client.Storage.ServerCommunication.V3.Resources;
using Newtonsoft.Json;
using Oblatix.ManicTime.Shared.Json;
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ManicTime.Client.ServerCommunication
{
    public class ServerHttpClient
    {
        private readonly HttpClient _httpClient;

        public ServerHttpClient(HttpClient httpClient)
        {
            _httpClient = httpClient;
        }

        public Task<ServerResponse<V3TimelinesResource>> GetTimelinesAsync(string timelineKey, bool includeLastChangeId,
            string environmentId, string schemaName, CancellationToken cancellationToken)
        {
            var arguments = new (string Name, string Value)[]
            {
                ("timelineKey", timelineKey),
                ("includeLastChangeId", includeLastChangeId ? "true" : "false"),
                ("environmentId", environmentId),
                ("schemaName", schemaName)
            };
            // Arguments with a null value are left out and the rest are URI-escaped. For example,
            // timelineKey "a b", includeLastChangeId true and null ids give
            // "timelineKey=a%20b&includeLastChangeId=true". includeLastChangeId is never null, so
            // it is always sent.
            var query = string.Join("&", arguments.Where(a => a.Value != null)
                .Select(a => a.Name + "=" + Uri.EscapeDataString(a.Value)));
            // The path has no leading slash, so it resolves under the base address path rather
            // than the host root.
            return SendAsync<V3TimelinesResource>(new HttpRequestMessage(HttpMethod.Get, "api/timelines?" + query), cancellationToken);
        }

        public Task<ServerResponse<ScreenshotsResource>> GetScreenshotsAsync(CancellationToken cancellationToken)
        {
            return SendAsync<ScreenshotsResource>(new HttpRequestMessage(HttpMethod.Get, "api/screenshots"), cancellationToken);
        }

        public Task<ServerResponse<V3EnvironmentResource>> PostEnvironmentsAsync(V3EnvironmentPostResource resource,
            CancellationToken cancellationToken)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, "api/environments")
            {
                Content = new StringContent(JsonConvert.SerializeObject(resource, JsonSettings.Default), Encoding.UTF8, "application/json")
            };
            return SendAsync<V3EnvironmentResource>(request, cancellationToken);
        }

        private async Task<ServerResponse<T>> SendAsync<T>(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            using (request)
            using (var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false))
            {
                var resource = default(T);
                // On a non-success status the body is never read, so Resource stays null for
                // reference types.
                if (response.IsSuccessStatusCode)
                {
                    var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                    resource = JsonConvert.DeserializeObject<T>(body, JsonSettings.Default);
                }
                return new ServerResponse<T>(response.StatusCode, resource);
            }
        }
    }
}
