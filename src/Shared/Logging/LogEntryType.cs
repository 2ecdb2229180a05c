namespace Oblatix.ManicTime.Shared.Logging
{
    /// <summary>
    /// Its name is written into each log line by FormatLine.
    /// </summary>
    public enum LogEntryType
    {
        Info,
        Error
    }
}
