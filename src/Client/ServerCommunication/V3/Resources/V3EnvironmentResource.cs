/*
 * Request and response bodies that PostEnvironmentsAsync serializes and deserializes as JSON.
 */
namespace ManicTime.Client.ServerCommunication.V3.Resources
{
    public class V3EnvironmentPostResource
    {
        public string ReplaceEnvironmentId { get; set; }
    }

    public class V3EnvironmentResource
    {
        public string EnvironmentId { get; set; }
    }
}
