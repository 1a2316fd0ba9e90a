/*
 * Stores a monetary amount with an optional currency code and decimal-place count, and writes them
 * into the owning message as field F. Set trims the amount with Field.LastDigits at 12 digits and
 * caps decimal places at 9. It stores all three values, then replaces field F with the subfields
 * amount, currency and decimal places, skipping any that are null.
 */
using System;
using System.Runtime.InteropServices;

namespace com.bratanix
{
    [Guid("412B8487-329C-4EC9-9ED3-ABD23CA17723")]
    public class AmountProperty : CommonProperty
    {
        const ushort DEF_CURRENCY = 978;
        const byte DEF_DECIMALPLACES = 2;

        public decimal Amount { get; protected internal set; } = default(decimal);
        public ushort? Currency { get; protected internal set; } = DEF_CURRENCY;
        public byte? DecimalPlaces { get; protected internal set; } = DEF_DECIMALPLACES;

        public AmountProperty(MessageBase msg) : base(msg)
        {

        }
        
        public void Set(decimal amount, byte? decimalplaces = DEF_DECIMALPLACES, ushort? currency = DEF_CURRENCY)
        {
            amount = Field.LastDigits(amount, 12);
            decimalplaces = (decimalplaces > 9)? (byte?)9 : decimalplaces;

            Amount = amount;
            DecimalPlaces = decimalplaces;
            Currency = currency;


            var f = new Field { Letter = 'F' };
            // F0 writes no fractional digits. If Currency is null, the decimal-place count becomes
            // the second subfield.
            var subfields = new System.Collections.Generic.List<string> { Amount.ToString("F0") };
            if (Currency != null)
                subfields.Add(Currency.ToString());
            if (DecimalPlaces != null)
                subfields.Add(DecimalPlaces.ToString());
            
            f.Subfields = subfields.ToArray();

            Message.ReplaceField(f);
        }
    }
}
