/*
 * Control commands are checked against the stub shared by the class, with each test opening a
 * fresh EFTPOS through the fixture and reading back the dialog it recorded, whose first entry is
 * the message sent.
 */
using System;
using Xunit;

namespace com.bratanix.Tests
{
    public class ControlTests : IClassFixture<TerminalFixture>
    {
        readonly TerminalFixture fixture;
        public ControlTests(TerminalFixture fixture) => this.fixture = fixture;

        [Fact]
        public void UnbindSendsControl()
        {
            Assert.Equal(0, fixture.Open().UnbindPOS(true, out var dialog));
            // The Boolean argument travels as the 1 after the colon.
            Assert.EndsWith("/CUNBIND_POS:1", dialog[0].ToString());
        }

        [Fact]
        public void CleanRegSendsRegister()
        {
            Assert.Equal(0, fixture.Open().CleanReg(3, out var dialog));
            Assert.EndsWith("/CCLEANREG:3", dialog[0].ToString());
        }

        [Fact]
        public void SessionKeyIsSentUnderMasterKeyAndThenUsed()
        {
            var eftpos = fixture.Open();
            // A key that differs from the fixture's master key, so that a change of hashing key is
            // visible.
            var newKey = new byte[] { 2, 4, 6, 8, 10, 12, 14, 16, 1, 3, 5, 7, 9, 11, 13, 15 };
            var before = eftpos.DeviceLink.Helper.ComputeHash("TEXT");

            Assert.Equal(0, eftpos.SetSessionKey(newKey, out var dialog));
            // The control field carries 32 hex digits, which is one per nibble of the 16-byte key,
            // followed by six more hex digits.
            Assert.Matches("/CMAC_K:[0-9A-F]{32}:[0-9A-F]{6}$", dialog[0].ToString());
            var after = eftpos.DeviceLink.Helper.ComputeHash("TEXT");
            Assert.NotEqual(before, after);
            // Matching a Helper built on the new key shows that the link now hashes with that key
            // rather than only sending it.
            Assert.Equal(new Helper(newKey).ComputeHash("TEXT"), after);
        }

        [Fact]
        public void EmptySessionKeyThrowsAndSendsNothing()
        {
            var eftpos = fixture.Open();
            // Received counts every frame the stub has read, so an unchanged count proves the
            // argument check throws before anything is written.
            var sent = fixture.Terminal.Received.Count;
            Assert.Throws<ArgumentNullException>(() => eftpos.SetSessionKey(new byte[0]));
            Assert.Equal(sent, fixture.Terminal.Received.Count);
        }
    }
}
