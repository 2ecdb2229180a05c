/*
 * JSON shape that GetScreenshotsAsync deserializes: one sequence number for each environment id.
 */
namespace ManicTime.Client.Storage.ServerCommunication.V3.Resources
{
    public class ScreenshotsResource
    {
        public ScreenshotEnvironment[] Environments { get; set; }
    }

    public class ScreenshotEnvironment
    {
        public string EnvironmentId { get; set; }
        public long Sequence { get; set; }
    }
}
