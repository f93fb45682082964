/*
 * Splits a string lazily into consecutive chunks of partLength, where only the last chunk may be
 * shorter. Because the method yields, its argument checks run at the first enumeration, not at the
 * call.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AppUI.Utilities
{
    public static class StringExtensions
    {
        public static IEnumerable<string> SplitInParts(this string s, int partLength)
        {
            if (s == null)
            {
                throw new ArgumentNullException("s");
            }

            if (partLength <= 0)
            {
                throw new ArgumentException("Part length has to be positive.", "partLength");
            }

            for (var i = 0; i < s.Length; i += partLength)
            {
                // For example, "ABCDE" with length 2 yields "AB", "CD", "E".
                yield return s.Substring(i, Math.Min(partLength, s.Length - i));
            }
        }
    }
}
