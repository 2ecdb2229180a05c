/*
 * Builds a ServerHttpClient on a new HttpClient whose base address always ends in a slash.
 * Credentials, when given, go on the handler as a NetworkCredential, and each given header is
 * added to every request.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;

namespace ManicTime.Client.ServerCommunication
{
    public class ServerHttpClientFactory
    {
        public ServerHttpClient CreateHttpClient(string url, ServerCredentials credentials, Dictionary<string, string> defaultRequestHeaders)
        {
            var handler = new HttpClientHandler();
            if (credentials != null)
            {
                handler.Credentials = new NetworkCredential(credentials.UserName, credentials.Password);
            }

            // Without the trailing slash the relative request paths would replace the last segment.
            var httpClient = new HttpClient(handler)
            {
                BaseAddress = new Uri(url.EndsWith("/") ? url : url + "/")
            };
            // A null dictionary adds no headers.
            if (defaultRequestHeaders != null)
            {
                foreach (var header in defaultRequestHeaders)
                {
                    httpClient.DefaultRequestHeaders.Add(header.Key, header.Value);
                }
            }
            return new ServerHttpClient(httpClient);
        }
    }
}
