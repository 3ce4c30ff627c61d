/*
 * Turns each value into text with the given function and joins the results with commas and no
 * spaces.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DM2WebLib.Utils
{
    public static class StringUtil
    {
        public static string ToCommaSepValue<T>(IEnumerable<T> values, Func<T, string> toString)
        {
            return string.Join(",", values.Select(toString));
        }
    }
}
