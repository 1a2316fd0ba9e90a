/*
 * Holds a machine-wide named mutex for the lifetime of a using block, so code in separate
 * processes can take turns on a shared resource. The constructor opens or creates the mutex under
 * Global\ with full control for Everyone, then waits for it. Dispose releases the mutex only if it
 * was acquired, closes the handle and clears it, so a second Dispose does nothing.
 */
using System;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace com.bratanix
{
    public sealed class SingleGlobalInstance : IDisposable
    {
        private static readonly Object sync = new Object();
        private Mutex _mutex;
        private void InitMutex(string name)
        {
            string mutexId = $@"Global\{name}";

            var allowEveryoneRule = new MutexAccessRule(
                identity: new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                eventRights: MutexRights.FullControl, type: AccessControlType.Allow
            );

            var securitySettings = new MutexSecurity();
            securitySettings.AddAccessRule(allowEveryoneRule);

            // The lock makes creation and the access-control update one step for threads of this
            // process.
            lock (sync)
            {
                _mutex = new Mutex(false, mutexId);
                _mutex.SetAccessControl(securitySettings);
            }
        }
        readonly bool _hasHandle = false;

        public SingleGlobalInstance(string name, int timeOut = -1)
        {
            InitMutex(name);

            try
            {
                _hasHandle = _mutex.WaitOne(timeOut < 0 ? -1 : timeOut, false);
                if (_hasHandle == false)
                {
                    _mutex.Close();
                    throw new TimeoutException("Timeout waiting for exclusive access on SingleInstance");
                }
            }
            catch (AbandonedMutexException)
            {
                // An abandoned mutex was left by an owner that exited without releasing it; the
                // wait still grants ownership, so it is counted as acquired.
                _hasHandle = true;
            }
        }

        public void Dispose()
        {
            if (_mutex != null)
            {
                if (_hasHandle)
                    _mutex.ReleaseMutex();
                _mutex.Close();
                _mutex = null;
            }
        }
    }
}
