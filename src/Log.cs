/*
 * Process-wide logger: one LogInstance rooted in the common application data folder. The first
 * overload writes entries as Information.
 */
using System.Diagnostics;
using System.IO;

namespace com.bratanix
{
    public static class Log
    {
        public static LogInstance Instance { get; } = new LogInstance(Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), @"Orbis Payments\EFTPOS"), "com.bratanix.EFTPOS.Log");
        public static void WriteEntry(string msg) => Instance.WriteEntry(msg, EventLogEntryType.Information);
        public static void WriteEntry(string msg, EventLogEntryType evt) => Instance.WriteEntry(msg, evt);
    }
}
