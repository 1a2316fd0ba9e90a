/*
 * Stand-in for the card-payment terminal (a device, not rebuilt here). It listens on loopback,
 * reads the frames a register writes (two-byte big-endian length, then Windows-1253 text) and
 * answers each one from what it received, keeping the transactions it approves in memory so that
 * they can be resent. Every message in and out is printed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Stubs
{
    /// <summary>
    /// A background thread accepts connections and gives each its own thread, which reads frames
    /// until the peer closes and answers each from the eighth character of its first
    /// slash-separated field. Amount letters get the request echoed without its Q fields, then a
    /// result that waits for the register's reply. O resends the stored result matching session,
    /// register, amount and receipt. L replays results whose stored D value is not ordinally before
    /// the requested one and ends with a session-000000 result. X is echoed with the terminal id
    /// appended, U and W get E/000, and other letters or unmatched resends get E/001.
    /// </summary>
    public class Terminal : IDisposable
    {
        const string Amounts = "AIMPVZ";
        const string Refused = "001";
        static readonly Encoding Grk = Encoding.GetEncoding(1253);

        readonly TcpListener listener;
        readonly string terminalId, appVersion;
        readonly List<(string Session, string Ecr, string Amount, string Receipt, string When, string Result)> journal = new();
        int stan;

        public int Port { get; }
        public List<string> Received { get; } = new();

        public Terminal(int port = 0, string terminalId = "TERM0001", string appVersion = "1.0")
        {
            this.terminalId = terminalId;
            this.appVersion = appVersion;
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public void Dispose() => listener.Stop();

        void Accept()
        {
            try
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        void Serve(TcpClient client)
        {
            try
            {
                using (client)
                {
                    var s = client.GetStream();
                    string req;
                    while ((req = Receive(s)) != null)
                        Answer(s, req);
                }
            }
            catch (IOException) { }
        }

        void Answer(Stream s, string req)
        {
            var parts = req.Split('/');
            var type = parts[0][7];
            var head = "POS" + parts[0].Substring(3, 4);
            var fields = parts.Skip(1).ToArray();
            string Value(char letter) => fields.FirstOrDefault(f => f.Length > 0 && f[0] == letter)?.Substring(1) ?? string.Empty;
            string session = Value('S'), ecr = Value('R'), amount = Value('F').Split(':')[0], receipt = Value('T');

            if (type == 'X')
                Send(s, $"{head}X/{string.Join("/", fields)}/T{terminalId}:{appVersion}");
            else if (type == 'U' || type == 'W')
                Send(s, head + "E/000");
            else if (Amounts.IndexOf(type) >= 0)
            {
                Send(s, head + type + string.Concat(fields.Where(f => f.Length > 1 && f[0] != 'Q').Select(f => "/" + f)));
                var n = Interlocked.Increment(ref stan);
                var data = string.Join(":", "VISA", (Amounts.IndexOf(type) + 1).ToString("D2"), "************1234",
                    amount, "0", "0", "0", "0", "001", terminalId, "1", n.ToString("D12"), n.ToString("D6"),
                    "A" + n.ToString("D5"), DateTime.Now.ToString("yyyyMMddHHmmss"), "0");
                var result = $"{head}R/S{session}/R{ecr}/T{receipt}/C00/D{data}";
                lock (journal)
                    journal.Add((session, ecr, amount, receipt, Value('D'), result));
                Deliver(s, result);
            }
            else if (type == 'O')
            {
                var found = Journal().Where(e => e.Session == session && e.Amount == amount &&
                    e.Ecr == ecr && e.Receipt == receipt).Select(e => e.Result).FirstOrDefault();
                if (found == null)
                    Send(s, head + "E/" + Refused);
                else
                    Deliver(s, found);
            }
            else if (type == 'L')
            {
                foreach (var e in Journal().Where(e => string.CompareOrdinal(e.When, Value('D')) >= 0))
                    Deliver(s, e.Result);
                Deliver(s, $"{head}R/S000000/R{ecr}/C00");
            }
            else
                Send(s, head + "E/" + Refused);
        }

        (string Session, string Ecr, string Amount, string Receipt, string When, string Result)[] Journal()
        {
            lock (journal)
                return journal.ToArray();
        }

        // A result goes out and the register's acknowledging R is read before anything else.
        void Deliver(Stream s, string result)
        {
            Send(s, result);
            Receive(s);
        }

        void Send(Stream s, string text)
        {
            Console.WriteLine("-> " + text);
            var body = Grk.GetBytes(text);
            var frame = new byte[body.Length + 2];
            frame[0] = (byte)(body.Length >> 8);
            frame[1] = (byte)body.Length;
            body.CopyTo(frame, 2);
            s.Write(frame, 0, frame.Length);
        }

        string Receive(Stream s)
        {
            var size = ReadExactly(s, 2);
            var body = size == null ? null : ReadExactly(s, size[0] << 8 | size[1]);
            if (body == null)
                return null;
            var text = Grk.GetString(body);
            Console.WriteLine("<- " + text);
            lock (Received)
                Received.Add(text);
            return text;
        }

        static byte[] ReadExactly(Stream s, int count)
        {
            var buf = new byte[count];
            for (int off = 0, rc; off < count; off += rc)
                if ((rc = s.Read(buf, off, count - off)) == 0)
                    return null;
            return buf;
        }
    }
}
