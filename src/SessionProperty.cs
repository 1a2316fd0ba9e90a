/*
 * Holds a session number and writes it as field S, zero-padded to six digits. Set with a negative
 * value draws one from Message.Helper.NextRandom(0, 999999); otherwise it keeps the value modulo
 * 1000000, so 1234567 becomes 234567 and 42 is written as 000042. Number is -1 until Set runs.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace com.bratanix
{
    [Guid("9559C8D3-7936-4E7E-A0D9-C6525345C3B4")]
    public class SessionProperty : CommonProperty
    {
        const int SESSION_LENGTH = 6;
        readonly string SessionFormat = $"D{SESSION_LENGTH}";

        public int Number { get; protected internal set; } = -1;

        public SessionProperty(MessageBase msg) : base(msg)
        {

        }

        public void Set(int session = -1)
        {
            if (session < 0)
                session = Message.Helper.NextRandom(0, 999999);
            else
                session %= 1000000;

            Number = session;
            Field s = new Field { Letter = 'S', Subfields = new string[] { Number.ToString(SessionFormat) } };

            Message.ReplaceField(s);
        }
    }
}
