/*
 * Compares two strings ordinally without regard to case; two nulls count as equal.
 */
using System;

namespace Oblatix.ManicTime.Shared.Helpers
{
    public static class StringExtensions
    {
        public static bool EqualsIgnoringCase(this string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }
}
