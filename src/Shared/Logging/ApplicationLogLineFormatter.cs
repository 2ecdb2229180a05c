/*
 * Builds one tab-separated log line from the local time with milliseconds and offset, the level,
 * source, name and message, without a trailing newline.
 */
using System;
using System.Globalization;

namespace Oblatix.ManicTime.Shared.Logging
{
    public static class ApplicationLogLineFormatter
    {
        public static string FormatLine(LogEntryType level, string source, string name, string message)
        {
            // A null field comes out empty.
            return string.Join("\t", DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss.fffzzz", CultureInfo.InvariantCulture), level.ToString(), source, name, message);
        }
    }
}
