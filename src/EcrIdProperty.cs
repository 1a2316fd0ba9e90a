/*
 * Keeps an identifier fitted by Field.Adjust to 11 characters with space fill, and Set writes it
 * as the only subfield of field R. Set turns a null argument into an empty string before the
 * setter sees it.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace com.bratanix
{
    [Guid("B66171FF-157F-4549-A50B-DD2893525D01")]
    public class EcrIdProperty : CommonProperty
    {
        private const int ECR_ID_LENGTH = 11;

        string _id = string.Empty;
        public string Id
        {
            get { return _id; }
            protected internal set { _id = Field.Adjust(value, ECR_ID_LENGTH, 0, false, ' '); }
        }

        public EcrIdProperty(MessageBase msg) : base(msg)
        {

        }

        public void Set(string ecrId = default(string))
        {
            Id = ecrId ?? string.Empty;
            Field r = new Field { Letter = 'R', Subfields = new string[] { Id } };

            Message.ReplaceField(r);
        }
    }
}
