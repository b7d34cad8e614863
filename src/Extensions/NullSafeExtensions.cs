/*
 * Null-tolerant helpers: a missing int becomes 0, a null string trims to "", and _SameTrim
 * compares trimmed strings ignoring case.
 */
using System;

namespace WelraRix.Eftpos.PayXCloudLink.Extensions
{
    public static class NullSafeExtensions
    {
        public static int _Int(this int? value)
        {
            return value ?? 0;
        }

        public static string _Trim(this string value)
        {
            return value == null ? "" : value.Trim();
        }

        /// <summary>
        /// Example: null and "  " compare equal, and " complete " matches "Complete".
        /// </summary>
        public static bool _SameTrim(this string value, string other)
        {
            return string.Equals(value._Trim(), other._Trim(), StringComparison.OrdinalIgnoreCase);
        }
    }
}
