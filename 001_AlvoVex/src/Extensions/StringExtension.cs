/*
 * Lets a sequence of strings be joined in a method chain, with the separator placed between items.
 */
using System.Collections.Generic;
using System.Linq;

namespace AlvoVex.Extensions
{
    public static class StringExtension
    {
        public static string Join(this IEnumerable<string> strings, string separator)
        {
            return string.Join(separator, strings);
        }
    }
}
