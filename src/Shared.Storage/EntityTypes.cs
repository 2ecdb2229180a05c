/*
 * Defines three string constants naming the entity types a change can refer to.
 */
namespace Shared.Storage
{
    public static class EntityTypes
    {
        public const string Activity = "Activity", Group = "Group", Folder = "Folder";
    }
}
