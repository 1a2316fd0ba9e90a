/*
 * Holds one TCP connection to a terminal and moves messages over it. The constructor checks host
 * and key, normalizes the ECR id and can connect at once. Connect resolves Host to an address and
 * opens a TcpClient, and any failure leaves Client null. Reads and writes call CheckConnection
 * first, which reconnects when IsConnected finds the socket gone. Any I/O failure drops the
 * connection, so the next call reconnects. Replies are read as a two-byte big-endian length
 * followed by that many bytes, then turned into a MessageBase through Helper and
 * MessageBase.Parse.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;

namespace com.bratanix
{
    [Guid("EE7DA0EA-503F-4D17-9ED4-A879F69B6ED5")]
    public class DeviceLink
    {
        public string TerminalId;
        public string Host;
        public ushort Port;
        /// <summary>
        /// Null whenever no connection is held; Disconnect and a failed Connect both reset it.
        /// </summary>
        public TcpClient Client { get; private set; } = null;
        private DateTime lastWriteOperation = DateTime.MinValue;
        const int delayBetweenWrites = 0;
        const int delayStep = 10;
        /// <summary>
        /// With this at zero, the wait loop in WriteWithAppropriateDelay is skipped and writes go
        /// out back to back.
        /// </summary>
        static readonly TimeSpan DelayBetweenWrites = TimeSpan.Zero;
        public IPAddress HostIP { get; private set; }
        public Helper Helper { get; private set; }

        public DeviceLink(string host, ushort port, byte[] masterKey, bool connect = false, string ecrId = null, string terminalId = null)
        {
            if (string.IsNullOrWhiteSpace(host))
                throw new ArgumentNullException(nameof(host));
            if (masterKey is null || masterKey.Length == 0)
                throw new ArgumentNullException(nameof(masterKey));

            // Helper supplies the string/byte conversions used by Write(string) and ReadMessage.
            Helper = new (masterKey);

            Host = host;
            Port = port;
            // A blank ecrId falls back to Const.InitialEcr, and the setter then applies
            // Field.Adjust.
            EcrId = string.IsNullOrWhiteSpace(ecrId) ? Const.InitialEcr : ecrId;
            TerminalId = terminalId ?? string.Empty;

            if (connect) Connect();
        }

        private string _ecrId = Const.InitialEcr;
        public string EcrId
        {
            get => _ecrId;
            // Strips whitespace and truncates to 11 characters, e.g. "ABC 00111222 99" becomes
            // "ABC0011122299" and then "ABC00111222"; shorter ids are not padded.
            private set => _ecrId = Field.Adjust(value, Const.EcrIdLength);
        }

        public bool IsConnected
        {
            get
            {
                var s = Client?.Client;
                if (s == null) return false;

                // Poll waits up to 1000 microseconds. A readable socket with nothing to read means
                // the peer closed, so that pair counts as disconnected.
                bool pingOk = s.Poll(1000, SelectMode.SelectRead);
                bool avOk = s.Available == 0;
                bool ok = s.Connected && !(pingOk && avOk);

                if (!ok) return false;

                var blocking = s.Blocking;
                try
                {
                    byte[] tmp = new byte[1];
                    // A zero-byte non-blocking send probes the socket without sending data; the
                    // original blocking mode is restored afterwards so later stream reads are
                    // unaffected.
                    s.Blocking = false;
                    s.Send(tmp, 0, 0);
                    ok = true;
                }
                catch (SocketException e)
                {
                    // 10035 == WSAEWOULDBLOCK
                    ok = e.NativeErrorCode.Equals(10035);
                }
                catch
                {
                    ok = false;
                }
                finally
                {
                    s.Blocking = blocking;
                }
                return ok;
            }
        }
          

        public bool Connect()
        {
            // there's no point in making any calls if the IP address is not valid
            HostIP = GetIP();
            // No TcpClient is created when the host cannot be resolved.
            if (HostIP == null)
                return false;

            try
            {
                IPEndPoint ipEP = new(HostIP, Port);
                Client = new();
                Client.Connect(ipEP);
            }
            catch
            {
                // Closes and clears the half-made client, so the method returns false.
                Disconnect();
            }
            return Client?.Connected ?? false;
        }

        public void Disconnect()
        {
            if (Client != null)
            {
                Client.Close();
                Client = null;
            }
        }

        private IPAddress GetIP()
        {
            IPAddress result = null;
            try
            {
                // A literal address is used as is, with no DNS lookup.
                if (IPAddress.TryParse(Host, out result))
                    return result;

                IPAddress[] ips = Dns.GetHostAddresses(Host);
                if (ips is null || ips.Length == 0)
                    return null;

                // Takes the first IPv4 or IPv6 address in resolver order; resolver exceptions are
                // swallowed and yield null.
                result = ips
                    .FirstOrDefault((o) =>
                    {
                        switch (o.AddressFamily)
                        {
                            case System.Net.Sockets.AddressFamily.InterNetwork:
                            case System.Net.Sockets.AddressFamily.InterNetworkV6:
                                return true;
                        }
                        return false;
                    });
            }
            catch
            {
            }
            return result;
        }

        public void Write(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
                return;

            Write(Helper.GetGreekBytes(message));
        }

        private void CheckConnection()
        {
            if (IsConnected) 
                return;

            // A failed reconnect throws here. Write catches it, but Read calls this outside its
            // try, so the exception reaches ReadMessage's caller.
            if (!Connect())
                throw new InvalidOperationException("Not connected");
        }

        public bool WriteMessage(MessageBase message, bool throwOnError = false)
        {
            // A null message counts as sent.
            return message == null || Write(message.ToArray(), throwOnError);
        }

        private void WriteWithAppropriateDelay(Stream stream, byte[] bytes)
        {
            if (DelayBetweenWrites > TimeSpan.Zero)
            {
                while ((DateTime.Now - lastWriteOperation) < DelayBetweenWrites)
                    Thread.Sleep(delayStep);
            }

            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
            lastWriteOperation = DateTime.Now;
        }

        private bool Write(byte[] bytes, bool throwOnError = false)
        {
            // Nothing to send is reported as success without touching the connection.
            if (bytes == null || bytes.Length == 0)
                return true;

            try
            {
                CheckConnection();
                var stream = Client.GetStream();
                WriteWithAppropriateDelay(stream, bytes);
                return true;
            }
            catch
            {
                // The connection is dropped on any failure, so CheckConnection reconnects next
                // time; with throwOnError the exception is rethrown after that.
                Disconnect();
                if (throwOnError)
                    throw;
            }
            return false;
        }

        public MessageBase ReadMessage()
        {
            byte[] buf = Read();
            if (buf is null || buf.Length == 0)
                return null;

            string resp = Helper.GetGreekString(buf);
            return MessageBase.Parse(resp, true);
        }

        public void DiscardPendingData()
        {
            var s = Client?.GetStream();
            if (s is null)
                return;

            s.Flush(); //* TCP - no need to ReadByte
            byte[] tmp = new byte[1024];
            // Drains only bytes already buffered and stops as soon as DataAvailable is false;
            // bytes that arrive later are kept.
            while (s.DataAvailable && s.Read(tmp, 0, tmp.Length) > 0)
            { }
        }

        private byte[] Read()
        {
            CheckConnection();

            try
            {
                var stream = Client.GetStream();
                // Bounds each blocking Read below to one second; a timeout throws, is caught and
                // drops the connection.
                stream.ReadTimeout = 1000;

                // Returns at once when nothing is waiting, so callers must poll.
                if (!stream.DataAvailable)
                    return null;
                
                // Length
                byte[] buffer = new byte[2];
                if (stream.Read(buffer, 0, buffer.Length) != buffer.Length)
                    throw new InvalidOperationException("Invalid message length");
                // The prefix is big-endian. Bytes 0x01 0x2C reversed give 0x2C 0x01, which
                // BitConverter reads as 300 on a little-endian host.
                Array.Reverse(buffer);
                var len = BitConverter.ToUInt16(buffer, 0);
                
                // Message
                buffer = new byte[len];

                int off = 0;
                // Read may return fewer bytes than asked, hence the loop; a zero return ends it
                // early and the buffer is returned as filled so far.
                while (off < buffer.Length)
                {
                    int rc = stream.Read(buffer, off, buffer.Length - off);
                    if (rc == 0)
                    {
                        break;
                    }
                    off += rc;
                }
                return buffer;
            }
            catch
            {
                // Any read or framing failure drops the connection and yields null.
                Disconnect();
            }
            return null;
        }
    }
}
