/*
 * Holds a timestamp and writes it into the owning message as field D, formatted with
 * Const.DateTimeFormat. Set falls back to the current local time when given null, so after Set,
 * When is never null and field D always has one subfield.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace com.bratanix
{
    [Guid("03F571BB-60A7-489E-AF9D-758701A360F5")]
    public class DateTimeProperty : CommonProperty
    {
        public DateTime? When { get; protected internal set; } = DateTime.Now;
        public DateTimeProperty(MessageBase msg) : base(msg)
        {

        }

        public void Set(DateTime? dateTime = default(DateTime?))
        {
            When = dateTime ?? DateTime.Now;

            Field d = new Field { Letter = 'D' };
            if (When != null)
                d.Subfields = new string[] { When.Value.ToString(Const.DateTimeFormat) };

            Message.ReplaceField(d);
        }
    }
}
