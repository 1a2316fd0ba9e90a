/*
 * Derives a message authentication code from the owning message's command string and writes it as
 * field Q. Compute splits the command on the field delimiters and returns unchanged if fewer than
 * two parts remain. Otherwise it replaces the first part with the message-type character and drops
 * every part starting with Q, so an earlier MAC never feeds its own input. It then rejoins the
 * rest, hashes it with Message.Helper.ComputeHash and keeps the first four bytes.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.InteropServices;

namespace com.bratanix
{
    [Guid("E7D8BAB4-234F-4F65-8408-C4F84A01D6DD")]
    public class MACProperty : CommonProperty
    {
        public const int MAC_LENGTH = 8;

        string _mac = null;

        public MACProperty(MessageBase msg) : base(msg)
        {

        }

        public string Mac {
            get
            { 
                return _mac; 
            }

            protected internal set {
                if(String.IsNullOrWhiteSpace(value) || !Helper.IsHex(value))
                    _mac = null;
                else
                    _mac = Field.Adjust(value, MAC_LENGTH, 0, false, ' ');
            }
        }

        public void Compute()
        {
            string cmd = Message.CommandString;

            string[] fields = cmd.Split(MessageBase.FieldDelimiters, StringSplitOptions.RemoveEmptyEntries);

            if (fields.Length < 2)
                return;

            var lst = new System.Collections.Generic.List<string>();
            lst.Add(((char)Message.MsgType).ToString());

            fields = fields.Skip(1).ToArray();
            fields = fields.Where(s => !s.StartsWith("Q")).ToArray();

            lst.AddRange(fields);
            
            cmd = string.Join(MessageBase.FieldDelimiter.ToString(), lst.ToArray());

            byte[] bytes = Message.Helper.ComputeHash(cmd);
            bytes = new byte[] { bytes[0], bytes[1], bytes[2], bytes[3] };
            // BitConverter gives, for example, 1A-2B-3C-4D; removing the dashes yields 1A2B3C4D,
            // exactly MAC_LENGTH characters.
            Mac = BitConverter.ToString(bytes).Replace("-", string.Empty);

            Field q = new Field { Letter = 'Q', Subfields = new string[] { Mac } };
            Message.ReplaceField(q);
        }
    }
}
