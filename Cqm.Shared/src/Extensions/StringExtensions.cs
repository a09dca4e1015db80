/*
 * Compares strings by ordinal value, ignoring case; two nulls count as equal, and one null does
 * not.
 */
using System;

namespace Cqm.Shared.Extensions
{
    public static class StringExtensions
    {
        public static bool EqualsI(this string me, string other)
        {
            return string.Equals(me, other, StringComparison.OrdinalIgnoreCase);
        }
    }
}
