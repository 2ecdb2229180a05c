/*
 * Lists the three kinds of change a Change can record: creation, update and deletion.
 */
namespace Shared.Storage.Timelines.ChangeLogs
{
    public enum ChangeType
    {
        New,
        Update,
        Delete
    }
}
