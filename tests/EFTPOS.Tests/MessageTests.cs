/*
 * Message parsing, formatting and framing are checked without the stub. MessageBase.Parse turns a
 * text into the typed message its letter names, and ToString and ToArray go the other way. One
 * test uses a bare loopback listener to feed a DeviceLink a frame in two parts.
 */
using System;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace com.bratanix.Tests
{
    public class MessageTests
    {
        [Fact]
        public void ParsesEchoReply()
        {
            var msg = Assert.IsType<EchoMessage>(MessageBase.Parse("POS0110X/HELLO/TTERM0001:1.0"));
            Assert.Equal("HELLO", msg.Text);
            Assert.Equal("TERM0001", msg.TerminalId);
            // The POS prefix marks a message as coming from the terminal.
            Assert.Equal(Enums.Directions.EftPos, msg.Direction);
        }

        [Fact]
        public void ParsesResultAndBuildsItsAck()
        {
            var msg = Assert.IsType<ResultMessage>(MessageBase.Parse(
                "POS0110R/S000123/RECR1/TR1/C05/DVISA:1:****1234:1999:0:0:0:0:12:TERM0001:X:123456789012:42:AUTH01:20261218101500:1"));
            // C05 becomes response code 5, and the six-digit session 000123 becomes 123.
            Assert.Equal((byte?)5, msg.RspCode);
            Assert.Equal(123, msg.Session.Number);
            Assert.Equal(1999M, msg.TransData.GetAmount(0));
            Assert.Equal("TERM0001", msg.TransData.TerminalId);
            Assert.Equal(0U, msg.TransData.BatchNum);
            Assert.Equal(new DateTime(2026, 12, 18, 10, 15, 0), msg.TransData.DateTime);

            // The acknowledgement turns the direction to ECR and keeps the session, register and
            // receipt, with the result's amount put into an F field.
            Assert.Equal("ECR0110R/S000123/RECR1/F1999/TR1", msg.GetAckResultMessage().ToString());
        }

        [Fact]
        public void FramesTextBehindBigEndianLength()
        {
            var msg = new ErrorCodeMessage(5);
            // The error code is padded to three digits.
            Assert.Equal("ECR0110E/005", msg.ToString());
            var frame = msg.ToArray();
            // 14 bytes: two length bytes plus the 12 characters of the text.
            Assert.Equal(14, frame.Length);
            // The length 12 fits in the low byte, so the big-endian prefix is 0 then 12, and the
            // text starts right after it.
            Assert.Equal(new byte[] { 0, 12, (byte)'E' }, new[] { frame[0], frame[1], frame[2] });
        }

        [Fact]
        public void AdjustStripsPadsAndCuts()
        {
            // Spaces are stripped first, so "A B" becomes "AB", then it is padded to 4 on the
            // right when left is set and on the left by default.
            Assert.Equal("AB  ", Field.Adjust("A B", 10, 4, left: true));
            Assert.Equal("  AB", Field.Adjust("A B", 10, 4));
            // With spaces kept, the text is shorter than the limit and is not padded.
            Assert.Equal("A B", Field.Adjust("A B", 10, spaces: true));
            // A text longer than the limit is cut to its first characters.
            Assert.Equal("ABC", Field.Adjust("ABCDEF", 3));
        }

        [Fact]
        public void ParseRejectsBadCommands()
        {
            Assert.Throws<ArgumentException>(() => MessageBase.Parse("POS0110X"));
            // Y names no known message, which throws unless the second argument is false, in which
            // case it yields null.
            Assert.Throws<NotImplementedException>(() => MessageBase.Parse("POS0110Y/HELLO"));
            Assert.Null(MessageBase.Parse("POS0110Y/HELLO", false));
        }

        [Fact]
        public void ReadsABodyThatArrivesInPieces()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var link = new DeviceLink("127.0.0.1", (ushort)((IPEndPoint)listener.LocalEndpoint).Port, TerminalFixture.MasterKey, connect: true);
            using (var peer = listener.AcceptTcpClient())
            {
                var frame = new ErrorCodeMessage(5).ToArray();
                var stream = peer.GetStream();
                // Only the two length bytes and two body bytes go first, so the reader sees the
                // start of a 12-byte body.
                stream.Write(frame, 0, 4);
                while (link.Client.Available < 4) Thread.Sleep(10);
                // The rest arrives 200 ms later, so ReadMessage must keep reading until the whole
                // body is in.
                var rest = Task.Run(() => { Thread.Sleep(200); stream.Write(frame, 4, frame.Length - 4); });
                Assert.Equal(5, Assert.IsType<ErrorCodeMessage>(link.ReadMessage()).ErrorCode);
                rest.Wait();
            }
            link.Disconnect();
            listener.Stop();
        }

        [Fact]
        public void ParsesADotAmountWhateverTheCulture()
        {
            var culture = CultureInfo.CurrentCulture;
            try
            {
                // German formatting uses a comma as the decimal separator, so a culture-dependent
                // parse would misread 19.99.
                CultureInfo.CurrentCulture = new CultureInfo("de-DE");
                Assert.Equal(19.99M, Assert.IsType<ResultMessage>(MessageBase.Parse("ECR0110R/S000123/RECR1/F19.99/TR1")).Amount.Amount);
                Assert.Equal(19.99M, Assert.IsType<ResendOneMessage>(MessageBase.Parse("ECR0110O/S000123/RECR1/F19.99/TR1")).Amount.Amount);
                Assert.Equal(19.99M, Assert.IsType<AmountMessage>(MessageBase.Parse("ECR0110A/S000123/RECR1/F19.99:978:2/TR1")).Amount.Amount);
            }
            finally
            {
                // Restoring the culture in finally keeps the change from leaking into other tests
                // that run on this thread.
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void TextSubFieldsKeepAShorterText()
        {
            // A text shorter than the limit is kept as it is, not padded.
            Assert.Equal("AB", new TextSubField("AB", 5).ToString());
            Assert.Equal("AB", new TextWithoutSpacesSubField("A B", 5).ToString());
            // The space is dropped before the text is cut to the limit.
            Assert.Equal("AB", new TextWithoutSpacesSubField("A BCD", 2).ToString());
        }
    }
}
