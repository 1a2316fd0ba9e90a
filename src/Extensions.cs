/*
 * Converts a string to T with Convert.ChangeType and returns defaultValue whenever that conversion
 * throws.
 */
using System;
using System.Runtime.InteropServices;

namespace com.bratanix
{
    [Guid("71C57F0E-25E4-41CA-BD69-50CA8CE7790F")]
    internal static class Extensions
    {
        internal static T ParseWithDefault<T>(this string s, T defaultValue = default)
        {
            try
            {
                return (T)Convert.ChangeType(s, typeof(T));
            }
            catch
            {
                return defaultValue;
            }
        }
    }
}
