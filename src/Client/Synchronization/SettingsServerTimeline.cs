/*
 * A schema name and home pair for one server timeline setting, with DefaultHome as a named home
 * value.
 */
namespace ManicTime.Client.Synchronization
{
    public class SettingsServerTimeline
    {
        public const string DefaultHome = "Default";

        public string SchemaName { get; }
        public string Home { get; }

        public SettingsServerTimeline(string schemaName, string home)
        {
            SchemaName = schemaName;
            Home = home;
        }
    }
}
