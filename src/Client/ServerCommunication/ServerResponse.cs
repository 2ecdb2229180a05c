/*
 * Pairs an HTTP status code with the deserialized resource, which is default when the status was
 * not a success.
 */
using System.Net;
using System.Net.Http;

namespace ManicTime.Client.ServerCommunication
{
    public class ServerResponse<T>
    {
        public HttpStatusCode StatusCode { get; }
        public T Resource { get; }

        public ServerResponse(HttpStatusCode statusCode, T resource)
        {
            StatusCode = statusCode;
            Resource = resource;
        }

        public void EnsureSuccessStatusCode()
        {
            var code = (int)StatusCode;
            // Any code outside 200–299 throws; for example 404 gives "Server answered 404
            // (NotFound)."
            if (code < 200 || code > 299)
            {
                throw new HttpRequestException("Server answered " + code + " (" + StatusCode + ").", null, StatusCode);
            }
        }
    }
}
