/*
 * Declares four shared schema instances used when creating timelines, one each for applications,
 * documents, computer usage and tags.
 */
namespace Shared.Storage.Timelines.ChangeLogs.Schema
{
    public static class ChangeLogSchemas
    {
        public static readonly ChangeLogSchema Applications = new ChangeLogSchema("ManicTime/Applications");
        public static readonly ChangeLogSchema Documents = new ChangeLogSchema("ManicTime/Documents");
        public static readonly ChangeLogSchema ComputerUsage = new ChangeLogSchema("ManicTime/ComputerUsage");
        public static readonly ChangeLogSchema Tag = new ChangeLogSchema("ManicTime/Tags");
    }
}
