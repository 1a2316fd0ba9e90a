/*
 * Holds receipt identifiers and writes them as the subfields of field T. The Array setter maps
 * null or an empty array to the shared Default, which holds one empty string. Otherwise it fits
 * each element in place to 8 characters with space fill, so the caller's array is modified and is
 * the same array stored in the field. Set(string) wraps a single receipt in a one-element array.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace com.bratanix
{
    [Guid("EA83C7ED-A423-4134-B57B-8D90D007533E")]
    public class ReceiptArrayProperty : CommonProperty
    {
        const int RECEIPT_LENGTH = 8;
        public static readonly string[] Default = new string[] { string.Empty };

        string[] _array = ReceiptArrayProperty.Default;

        public ReceiptArrayProperty(MessageBase msg) : base(msg)
        {

        }

        public void Set(string receipt)
        {
            Set(receipt == null ? null : new string[] { receipt });
        }

        public void Set(string[] receipts = null)
        {
            Array = receipts;
            var f = new Field { Letter = 'T', Subfields = Array };
            Message.ReplaceField(f);
        }
        
        public string[] Array
        {
            get { return _array; }
            protected internal set {
                if (value == null || value.Length == 0)
                    value = Default;
                else {
                    for (int i = 0; i < value.Length; i++)
                    {
                        value[i] = Field.Adjust(value[i], RECEIPT_LENGTH, 0, false, ' ');
                    }
                }
                _array = value;
            }
        }
    }
}
