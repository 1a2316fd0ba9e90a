/*
 * Appends timestamped lines to a daily log file and can also show the message to the user. The
 * constructor trims its arguments, rejects an empty directory or mutex name, and creates the
 * directory under the named machine-wide mutex, granting Everyone read, write and delete rights.
 * WriteEntry builds the file name from the current date on each call and creates the file and
 * grants access on first use. It then formats the line and appends it, taking the same mutex
 * around file creation and again around the append. Msg writes the entry and then shows it in a
 * message box.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Windows.Forms;
using com.bratanix.Properties;

namespace com.bratanix
{
    public class LogInstance
    {
        private readonly string MUTEX;
        private readonly string LOGDIR;

        private readonly string mPrefix;
        private readonly string mPostfix;
        private readonly string mDateFormat;

        /// <summary>
        /// Log text is encoded with code page 1253 regardless of the system default.
        /// </summary>
        static readonly Encoding GRK = Encoding.GetEncoding(1253);
        static readonly SecurityIdentifier everyone = new SecurityIdentifier(WellKnownSidType.WorldSid, null);

        const int MAX_RETRIES = 5;
        const int DELAY = 200;

        public LogInstance(string logdir, string mutex, 
            string prefix = "log", string postfix = "log", 
            bool shortDateFormat = true)
        {
            LOGDIR = logdir?.Trim();
            MUTEX = mutex?.Trim();
            mPrefix = prefix?.Trim();
            mPostfix = postfix?.Trim();
            // With the defaults, a file is named log plus a six-digit yyMMdd date plus .log; the
            // long format gives eight date digits instead.
            mDateFormat = shortDateFormat ? "yyMMdd" : "yyyyMMdd";

            if (string.IsNullOrEmpty(LOGDIR) || string.IsNullOrEmpty(MUTEX))
                throw new ArgumentException("Non-empty parameters are mandatory");

            //
            // Create directory if it doesn't exist
            //
            using (new SingleGlobalInstance(MUTEX, -1))
            {
                // Only a newly created directory gets the Everyone access rule; an existing one is
                // left as it is.
                if (Directory.Exists(LOGDIR))
                    return;

                //
                // Directory does not exist
                //
                try
                {
                    Directory.CreateDirectory(LOGDIR);
                }
                catch
                {
                    // The failure is shown to the user but not thrown, so the instance is still
                    // created and later writes then fail inside WriteEntry's retries.
                    MessageBox.Show($"Could not create directory {LOGDIR}");
                    return;
                }

                //
                // Set access rules to enable writes by everyone
                //
                try
                {
                    var dInfo = new DirectoryInfo(LOGDIR);
                    var dSecurity = dInfo.GetAccessControl(AccessControlSections.Access);
                    // The inheritance flags pass this rule on to files and subdirectories created
                    // inside the directory later.
                    var accessRule = new FileSystemAccessRule(
                        identity: everyone,
                        fileSystemRights:
                            FileSystemRights.ReadData | FileSystemRights.WriteData | FileSystemRights.AppendData |
                            FileSystemRights.ReadExtendedAttributes | FileSystemRights.WriteExtendedAttributes |
                            FileSystemRights.ExecuteFile | FileSystemRights.ReadAttributes | FileSystemRights.WriteAttributes |
                            FileSystemRights.Delete | FileSystemRights.ReadPermissions | FileSystemRights.Synchronize,
                        inheritanceFlags: InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                        propagationFlags: PropagationFlags.None,
                        type: AccessControlType.Allow 
                    );

                    dSecurity.AddAccessRule(accessRule);
                    dInfo.SetAccessControl(dSecurity);
                }
                catch
                {
                    MessageBox.Show("Could not set directory access writes to Everyone");
                }
            }
        }

        public void WriteEntry(string msg, EventLogEntryType evt = EventLogEntryType.Information, 
            string filePath = null, int line = 0)
        {
            // Failed attempts are counted in retries. After the fifth failure the exception is
            // rethrown, so there are at most five attempts with 200 ms pauses between them.
            int retries = 0;

            bool success = false;

            do
            {
                try
                {
                    // The date is taken on every attempt, so entries move to a new file when the
                    // day changes, and a retry can land in the next day's file.
                    DateTime now = DateTime.Now.ToLocalTime();

                    string filename = mPrefix + now.ToString(mDateFormat) + "." + mPostfix;
                    string path = Path.Combine(LOGDIR, filename);

                    using (new SingleGlobalInstance(MUTEX, -1))
                    {
                        if (!File.Exists(path))
                        {
                            /*
                             * Create file
                             */
                            try
                            {
                                // Close releases the handle at once so the append below can open
                                // the file.
                                File.Create(path).Close();
                            }
                            catch
                            {
                                MessageBox.Show("Could not create log file " + path);
                                // The rethrow reaches the retry loop's catch, so this box can
                                // appear once per attempt.
                                throw;
                            }

                            /*
                             * Update access rules to enable writes by everyone
                             */
                            try
                            {
                                // If setting the rule fails, the error is logged by a nested
                                // WriteEntry while this thread still holds the named mutex. A
                                // mutex can be reacquired by its owning thread, and because the
                                // file now exists, the nested call skips this branch.
                                var fInfo = new FileInfo(path);
                                var fSecurity = fInfo.GetAccessControl(AccessControlSections.Access);
                                var accessRule = new FileSystemAccessRule(
                                    identity: everyone,
                                    fileSystemRights:
                                        FileSystemRights.ReadData | FileSystemRights.WriteData | FileSystemRights.AppendData |
                                        FileSystemRights.ReadExtendedAttributes | FileSystemRights.WriteExtendedAttributes |
                                        FileSystemRights.ExecuteFile | FileSystemRights.ReadAttributes | FileSystemRights.WriteAttributes |
                                        FileSystemRights.Delete | FileSystemRights.ReadPermissions | FileSystemRights.Synchronize,
                                    inheritanceFlags: InheritanceFlags.None,
                                    propagationFlags: PropagationFlags.None,
                                    type: AccessControlType.Allow
                                );

                                fSecurity.AddAccessRule(accessRule);
                                fInfo.SetAccessControl(fSecurity);
                            }
                            catch (Exception e)
                            {
                                // Notify user but proceed
                                WriteEntry($"Could not set access writes to Everyone: {e.GetType()} {e.Message}");
                            }
                        }
                    }
                    
                    var evtTxt =
                        evt == EventLogEntryType.Error ? Strings.EVT_ERROR :
                        evt == EventLogEntryType.Warning ? Strings.EVT_WARNING :
                        evt == EventLogEntryType.FailureAudit ? Strings.EVT_FAILURE_AUDIT :
                        evt == EventLogEntryType.SuccessAudit ? Strings.EVT_SUCCESS_AUDIT :
                        Strings.EVT_INFO;

                    // Layout: process id in hex, timestamp to milliseconds, event text, message,
                    // then a retry tag on repeated attempts. For example, a line from process 8012
                    // on its second attempt starts with 1F4C and ends the message with [Retry #1].
                    var s = new StringBuilder()
                        .AppendFormat("{3:X} {0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}{4}",
                                now, evtTxt, msg, Process.GetCurrentProcess().Id,
                                retries > 0 ? $" [Retry #{retries}]" : string.Empty);

                    // A path of only whitespace counts as absent after trimming.
                    bool hasFilePath = !string.IsNullOrEmpty(filePath);
                    if (hasFilePath)
                    {
                        filePath = filePath.Trim();
                        if (string.IsNullOrEmpty(filePath))
                            hasFilePath = false;
                    }

                    if (line > 0 || hasFilePath)
                    {
                        s.Append(" [");

                        if (hasFilePath)
                            s.Append(Path.GetFileName(filePath));

                        if (line > 0)
                            s.AppendFormat("{0}{1}", hasFilePath ? " " : string.Empty, line);

                        s.Append("]");
                    }


                    s.Append("\r\n");

                    // The mutex is taken again only for the append, so the line is built outside
                    // it and writers sharing the mutex name do not interleave lines.
                    using (new SingleGlobalInstance(MUTEX, -1))
                    {
                        File.AppendAllText(path, s.ToString(), GRK);
                    }

                    success = true;
                }
                catch
                {
                    retries++;

                    if (retries == MAX_RETRIES)
                        throw;

                    System.Threading.Thread.Sleep(DELAY);
                }
            }
            while (!success);
        }

        public void ErrMsg(string msg) => Msg(msg, EventLogEntryType.Error);
        public void InfMsg(string msg) => Msg(msg, EventLogEntryType.Information);
        public void Msg(string msg, EventLogEntryType et)
        {
            WriteEntry(msg, et);

            // Error and FailureAudit show the hand icon with the error title, Warning shows the
            // warning icon, and Information and SuccessAudit show the information icon. Any other
            // value gets no icon and an empty title.
            var icon =
                et == EventLogEntryType.Error || et == EventLogEntryType.FailureAudit ?
                    MessageBoxIcon.Hand :
                et == EventLogEntryType.Warning ?
                    MessageBoxIcon.Warning :
                et == EventLogEntryType.Information || et == EventLogEntryType.SuccessAudit ?
                    MessageBoxIcon.Information :
                    MessageBoxIcon.None;

            var title = 
                icon == MessageBoxIcon.Hand ? Strings.EVT_ERROR :
                icon == MessageBoxIcon.Warning ? Strings.EVT_WARNING :
                (icon == MessageBoxIcon.Information || icon == MessageBoxIcon.Question) ? Strings.EVT_INFO : string.Empty;
            
            MessageBox.Show(msg, title, MessageBoxButtons.OK, icon);
        }

    }
}
