/*
 * Abstract base for amount-style messages. It keeps session, amount, date/time, ECR id, operator,
 * receipt, custom data and MAC as property objects tied to the message. Init writes default
 * values. UpdateProperties copies the parsed lettered fields back into those properties. Operator
 * and Receipt are kept the same as their 'H' and 'T' fields by the Set methods. Process computes
 * the MAC and only then hands off to the base processing.
 */
using System;
using System.Runtime.InteropServices;

using static com.bratanix.Enums;

namespace com.bratanix
{
    [Guid("895DFA36-ACA1-477E-92FC-907851F218D6")]
    public abstract class AmountRegRMessageBase : MessageBase
    {
        /// <summary>
        /// Width passed to Field.Adjust for the operator value in the 'H' field.
        /// </summary>
        private const int OPERATOR_LENGTH = 8;
        /// <summary>
        /// Width passed to Field.Adjust for the receipt value in the 'T' field.
        /// </summary>
        private const int RECEIPT_LENGTH = 8;
        private string _operator = String.Empty;
        private string _receipt = String.Empty;

        public AmountRegRMessageBase(Directions direction, Protocols protocol = Protocols.Default) : base(direction, protocol, true) { }
        public AmountRegRMessageBase(string[] fields, Directions direction, Protocols protocol = Protocols.Default) : base(fields, direction, protocol) { }

        // Props
        public SessionProperty Session { get; private set; }
        public AmountProperty Amount { get; private set; }
        public DateTimeProperty CurDateTime { get; private set; }
        public EcrIdProperty Ecr { get; private set; }
        public string Operator
        {
            get => _operator;
            // On the EftPos side even a null goes through Field.Adjust. On the Ecr side a null
            // stays null, so an unset operator is kept distinct from a blank one.
            private set { if (Direction == Directions.EftPos || value != null) _operator = Field.Adjust(value, OPERATOR_LENGTH); else _operator = null; }
        }
        public string Receipt
        {
            get => _receipt;
            // Unlike Operator, this always goes through Field.Adjust, whatever the direction and
            // even for null.
            private set => _receipt = Field.Adjust(value, RECEIPT_LENGTH);
        }
        public CustomDataProperty Data { get; private set; }
        public MACProperty MAC { get; private set; }

        // Fields
        public void SetOperator(string @operator = null)
        {
            Operator = @operator;
            // The adjusted property value, not the raw argument, goes into the field, so the
            // property and field 'H' always hold the same text.
            ReplaceField(new Field { Letter = 'H', Subfields = new string[] { Operator } });
        }
        public void SetReceipt(string receipt = null)
        {
            Receipt = receipt;
            // Same pattern as SetOperator: field 'T' receives the adjusted receipt.
            ReplaceField(new Field { Letter = 'T', Subfields = new string[] { Receipt } });
        }

        // Overrides
        protected override void CreateComplexProperties()
        {
            // The base properties are created first, then this class adds its own. Init and
            // UpdateProperties dereference all of these objects, so they must exist before either
            // runs.
            base.CreateComplexProperties();
            Session = new SessionProperty(this);
            Amount = new AmountProperty(this);
            CurDateTime = new DateTimeProperty(this);
            Ecr = new EcrIdProperty(this);
            Data = new CustomDataProperty(this);
            MAC = new MACProperty(this);
        }
        protected override void Init()
        {
            // Session -1 is the default before any number is set.
            Session.Set(-1);
            // Ecr-direction messages pass two extra values with the zero amount, while EftPos
            // messages leave both null.
            if (Direction == Directions.Ecr)
                Amount.Set(0M, 2, 978);
            else
                Amount.Set(0M, null, null);
            CurDateTime.Set();
            Ecr.Set(null);
            SetOperator(null);
            SetReceipt(null);
            Data.Set(CustomDataProperty.MINIMUM_DATA);
            MAC.Mac = null;
        }
        public override int Process()
        {
            // The MAC is recomputed immediately before base processing, after every field change
            // made so far.
            MAC.Compute();
            return base.Process();
        }
        public override bool IsValid()
        {
            if (base.IsValid())
            {
                return true;
            }
            return false;
        }
        protected override void UpdateProperties()
        {
            // Fields 'E' and 'G' are accepted but ignored. Any other unknown letter is skipped
            // without error.
            foreach (var field in Fields)
                switch (field.Letter)
                {
                    case 'E':
                        break;
                    case 'G':
                        break;
                    case 'S':
                        // int.Parse throws on a non-numeric session subfield instead of falling
                        // back to a default.
                        Session.Number = int.Parse(field.Subfields[0]);
                        break;
                    case 'F':
                        // The invariant culture means "12.50" parses as 12.50 on any machine
                        // locale. The currency and decimal-place subfields are optional and are
                        // read only when present.
                        Amount.Amount = decimal.Parse(field.Subfields[0], System.Globalization.CultureInfo.InvariantCulture);
                        if (field.Subfields.Length > 1)
                            Amount.Currency = ushort.Parse(field.Subfields[1]);
                        if (field.Subfields.Length > 2)
                            Amount.DecimalPlaces = byte.Parse(field.Subfields[2]);
                        break;
                    case 'D':
                        // Helper.GetDateTime returns null for a blank subfield and throws
                        // FormatException for text that does not match Const.DateTimeFormat.
                        CurDateTime.When = Helper.GetDateTime(field.Subfields[0]);
                        break;
                    case 'R':
                        Ecr.Id = field.Subfields[0];
                        break;
                    case 'H':
                        // Assigning through the property applies the same direction-dependent null
                        // rule and width adjustment used when building.
                        Operator = field.Subfields[0];
                        break;
                    case 'T':
                        Receipt = field.Subfields[0];
                        break;
                    case 'M':
                        Data.Text = field.Subfields[0];
                        break;
                }
        }
    }
}
