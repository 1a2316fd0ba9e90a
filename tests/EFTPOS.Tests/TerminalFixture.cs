/*
 * Runs one stub terminal per test class and opens EFTPOS objects on it, keeping them so that
 * disposal closes them before the stub stops.
 */
using System;
using System.Collections.Generic;

namespace com.bratanix.Tests
{
    /// <summary>
    /// The terminal stand-in on a free loopback port, and EFTPOS objects opened on it.
    /// </summary>
    public sealed class TerminalFixture : IDisposable
    {
        public static readonly byte[] MasterKey = { 1, 35, 69, 103, 137, 171, 205, 239, 254, 220, 186, 152, 118, 84, 50, 16 };
        /// <summary>
        /// Port 0 lets the system pick a free port, and TERM0042 is the id the echo test expects
        /// back.
        /// </summary>
        public readonly Stubs.Terminal Terminal = new Stubs.Terminal(0, "TERM0042");
        readonly List<EFTPOS> opened = new List<EFTPOS>();

        public EFTPOS Open(string ecrId = null)
        {
            var eftpos = new EFTPOS();
            // A null register id is passed through as it is.
            eftpos.Open("127.0.0.1", (ushort)Terminal.Port, MasterKey, ecrId: ecrId);
            opened.Add(eftpos);
            return eftpos;
        }

        public void Dispose()
        {
            opened.ForEach(e => e.Dispose());
            Terminal.Dispose();
        }
    }
}
