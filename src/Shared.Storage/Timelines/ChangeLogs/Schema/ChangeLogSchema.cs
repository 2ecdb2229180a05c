/*
 * Wraps a change-log schema name in a type object whose Name can be set only inside this assembly.
 */
namespace Shared.Storage.Timelines.ChangeLogs.Schema
{
    public class ChangeLogSchema
    {
        public ChangeLogSchemaType Type { get; }

        public ChangeLogSchema(string name)
        {
            Type = new ChangeLogSchemaType { Name = name };
        }
    }

    public class ChangeLogSchemaType
    {
        public string Name { get; internal set; }
    }
}
