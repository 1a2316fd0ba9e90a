/*
 * Sales, echo, initialisation and both ways of driving the library are exercised against the
 * fixture's stub. Most tests check return codes and the dialog, whose entries run in order:
 * request, the terminal's reply, the result, and the register's closing acknowledgement. Two tests
 * build their own EFTPOS or library handle to follow it through open and close.
 */
using System;
using Xunit;

namespace com.bratanix.Tests
{
    public class JobTests : IClassFixture<TerminalFixture>
    {
        readonly TerminalFixture fixture;
        public JobTests(TerminalFixture fixture) => this.fixture = fixture;

        /// <summary>
        /// Returns the final entry, which for a sale is the acknowledgement the register sends
        /// back.
        /// </summary>
        static string Last(Dialog dialog) => dialog[dialog.Count - 1].ToString();

        [Fact]
        public void OpenAndCloseGateEveryCall()
        {
            var eftpos = new EFTPOS();
            // Before Open there is no device link, so the call returns that code instead of
            // throwing.
            Assert.Equal(Const.NullDeviceLink, eftpos.Echo("HI"));
            Assert.True(eftpos.Open("127.0.0.1", (ushort)fixture.Terminal.Port, TerminalFixture.MasterKey));
            Assert.Equal((ushort)fixture.Terminal.Port, eftpos.DeviceLink.Port);
            eftpos.Close();
            Assert.Null(eftpos.DeviceLink);
            // Close drops the link, so later calls fall back to the same code as before Open.
            Assert.Equal(Const.NullDeviceLink, eftpos.UnbindPOS(true));
        }

        [Fact]
        public void EchoSendsBlankAsHelloAndTakesTerminalId()
        {
            var eftpos = fixture.Open();
            Assert.Equal(0, eftpos.Echo(" ", out var dialog));
            // A single blank is replaced by HELLO before sending.
            Assert.Equal("ECR0110X/HELLO", dialog[0].ToString());
            // The id comes from the stub's reply, whose T field the fixture set to TERM0042.
            Assert.Equal("TERM0042", eftpos.DeviceLink.TerminalId);
        }

        [Fact]
        public void InitEchoesEcrAndTaxId()
        {
            var eftpos = fixture.Open("ECR7");
            Assert.Equal(0, eftpos.InitEFT("123456789", out var dialog));
            Assert.Equal("ECR0110X/INIT:ECR7:123456789", dialog[0].ToString());
        }

        [Fact]
        public void SaleIsSentInMinorUnitsAndAcknowledged()
        {
            var eftpos = fixture.Open();
            Assert.Equal(0, eftpos.SendAmountEUR(19.99f, out var dialog, "20261218101500", receipt: "R1"));
            // 19.99 is sent as 1999, followed by two more subfields.
            Assert.Contains("/F1999:978:2/", dialog[0].ToString());
            // Entry 2 is the stub's result, and its transaction data reports the amount in the
            // same minor units.
            Assert.Equal(1999M, ((ResultMessage)dialog[2]).TransData.GetAmount(0));
            // The acknowledgement repeats the session number the sale was sent with, padded to six
            // digits.
            Assert.StartsWith($"ECR0110R/S{((AmountMessage)dialog[0]).Session.Number:D6}/", Last(dialog));
        }

        [Fact]
        public void PreparedRefundIsSentLater()
        {
            var eftpos = fixture.Open();
            var msg = eftpos.PrepareAmountEUR(5f, null, type: Enums.MessageType.AmountRefund);
            Assert.Equal(0, eftpos.SendAmountEUR(msg, out var dialog));
            // The stub echoes the request's type letter, so a Z here shows that a prepared refund
            // is sent as Z.
            Assert.StartsWith("POS0110Z/", dialog[1].ToString());
            Assert.StartsWith("ECR0110R/", Last(dialog));
        }

        [Fact]
        public void ReceiptRegistrationReturnsTerminalCode()
        {
            var eftpos = fixture.Open();
            Assert.Equal(0, eftpos.SendAmountEUR(7.5f, out var dialog, null, type: Enums.MessageType.RegReceipt));
            Assert.StartsWith("ECR0110W/", dialog[0].ToString());
            // The stub answers W with E/000, so registration gets an error-code message yet
            // returns 0.
            Assert.IsType<ErrorCodeMessage>(dialog[1]);
        }

        [Fact]
        public void LibraryDrivesTerminalsByHandleAndSharedInstance()
        {
            var handle = EFTPOSLib.Create("127.0.0.1", (ushort)fixture.Terminal.Port, TerminalFixture.MasterKey);
            Assert.Equal(0, EFTPOSLib.Echo(handle, "HI"));
            // A handle that was never created gives the generic error rather than an exception.
            Assert.Equal(Const.GenericError, EFTPOSLib.Echo(handle + 1000, "HI"));
            EFTPOSLib.Close(handle);
            Assert.Null(EFTPOSLib.Find(handle));
            // After Close the handle is gone, so calls through it give the generic error too.
            Assert.Equal(Const.GenericError, EFTPOSLib.CleanReg(handle, 1));

            Assert.True(EFTPOSLib.Open("127.0.0.1", (ushort)fixture.Terminal.Port, TerminalFixture.MasterKey));
            Assert.Equal(0, EFTPOSLib.Echo("HI"));
            EFTPOSLib.Close();
            // The shared instance reports a missing link instead, as an EFTPOS object does.
            Assert.Equal(Const.NullDeviceLink, EFTPOSLib.Echo("HI"));
        }

        [Fact]
        public void PrepareRoundsAmountAndRefusesOtherTypes()
        {
            var eftpos = fixture.Open();
            var msg = eftpos.PrepareAmountEUR(19.999f, "20261218101500");
            // 19.999 becomes 1999.9 minor units and is rounded to 2000.
            Assert.Equal(2000M, msg.Amount.Amount);
            Assert.Equal(new DateTime(2026, 12, 18, 10, 15, 0), msg.CurDateTime.When);
            // Only amount message types are accepted here.
            Assert.Throws<ArgumentOutOfRangeException>(() => eftpos.PrepareAmountEUR(1f, null, type: Enums.MessageType.Echo));
            // The date must be in the 14-digit form used at 357, so a dashed date fails to parse.
            Assert.Throws<FormatException>(() => eftpos.PrepareAmountEUR(1f, "2026-12-18"));
        }
    }
}
