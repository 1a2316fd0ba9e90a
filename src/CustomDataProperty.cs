/*
 * Keeps free-form data text and writes it as field M of the owning message. The Text setter passes
 * null through unchanged and sends anything else through Field.Adjust with a length of 100 and
 * space fill. Set with no argument therefore writes an M field without subfields, replacing any
 * earlier one.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace com.bratanix
{
    [Guid("ADCB905D-B7CB-4D20-BBCA-28C8AAD8AEE0")]
    public class CustomDataProperty : CommonProperty
    {
        public const string MINIMUM_DATA = "0";
        const int DATA_LENGTH = 100;

        string _text = string.Empty;
        public string Text
        {
            get { return _text; }
            protected internal set { _text = (value == null) ? null : Field.Adjust(value, DATA_LENGTH, 0, false, ' '); }
        }

        public CustomDataProperty(MessageBase msg) : base(msg)
        {

        }

        public void Set(string data = null)
        {
            Text = data;
            Field m = new Field { Letter = 'M' };

            if (Text != null)
                m.Subfields = new string[] { Text };

            Message.ReplaceField(m);
        }
    }
}
