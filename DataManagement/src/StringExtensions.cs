/*
 * Joins strings with one separator character, e.g. {"a","b"} with ',' gives "a,b"; no items gives
 * "".
 */
using System.Collections.Generic;

namespace DataManagement
{
    public static class StringExtensions
    {
        public static string ToSingleString(this IEnumerable<string> items, char separator)
        {
            return string.Join(separator.ToString(), items);
        }
    }
}
