/*
 * User name and password that ServerHttpClientFactory puts on the HTTP handler.
 */
namespace ManicTime.Client.ServerCommunication
{
    public class ServerCredentials
    {
        public string UserName { get; set; }
        public string Password { get; set; }
    }
}
