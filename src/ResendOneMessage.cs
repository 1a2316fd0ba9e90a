/*
 * Models the request for the terminal to resend one past transaction, identified by any mix of
 * session number, amount, register id and receipt strings. Parsed fields fill the property objects
 * by their letter, and Init resets them to fixed defaults. Process computes the MAC before the
 * base processing runs, so the MAC is never taken from incoming fields.
 */
namespace com.bratanix
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Data: Ask for the output of a selected transaction which related where the <S>,<F> and <R> (transaction identifier).There are many possible combinations to get the transaction from the EFTPOS memory: (e.g give me the transaction i did at the next terminal in session X)
    /// E.g.:
    /// LOS002F010,00978R2153575
    /// LOSNNNFXXXRNNNNNNN
    ///     Sendind transaction with the session number (S002)
    ///      transaction amount (F0010,00978)
    ///      and a numeric identifier of the transaction from the client-server (R2153575)
    /// </summary>
    [Guid("F05970C5-A855-4136-91B5-D6D83518EC50")]
    public class ResendOneMessage : MessageBase
    {
        //properties

        public override Enums.MessageType MsgType { get; } = Enums.MessageType.ResendOne;

        public SessionProperty Session { get; private set; }
        public AmountProperty Amount { get; private set; }
        public EcrIdProperty Ecr { get; private set; }
        public ReceiptArrayProperty Receipt { get; private set; }
        public MACProperty MAC { get; private set; }

        public override int Process()
        {
            // The MAC is computed before base.Process runs, so the base step sees it already set.
            MAC.Compute();

            return base.Process();
        }

        //methods

        protected override void CreateComplexProperties()
        {
            base.CreateComplexProperties();

            Session = new SessionProperty(this);
            // Amount exists only when Direction is Ecr; both constructors below pass Ecr.
            Amount = Direction == Enums.Directions.Ecr ? new AmountProperty(this) : null;
            Ecr = new EcrIdProperty(this);
            Receipt = new ReceiptArrayProperty(this);
            MAC = new MACProperty(this);
        }

        protected override void UpdateProperties()
        {
            foreach (var field in Fields)
            {
                #pragma warning disable CA1508

                // hasSub is true only when Subfields is non-null and non-empty, because a
                // null-conditional Length compared with > 0 yields false for null.
                var hasSub = field.Subfields?.Length > 0;

                #pragma warning restore CA1508

                switch (field.Letter)
                {
                    case 'S':
                        {
                            Session.Number = int.Parse(field.Subfields[0]);

                            break;
                        }
                    case 'F':
                        {
                            // Example: subfields [A, "978", "2"] set Amount from A, Currency to
                            // 978 and DecimalPlaces to 2. With just [A], Currency and
                            // DecimalPlaces keep their earlier values, which start as the ones
                            // Init passes to Set. decimal.Parse reads a dot as the decimal
                            // separator whatever the current culture.
                            Amount.Amount = decimal.Parse(field.Subfields[0], System.Globalization.CultureInfo.InvariantCulture);
                            if (field.Subfields.Length > 1)
                                Amount.Currency = ushort.Parse(field.Subfields[1]);
                            if (field.Subfields.Length > 2)
                                Amount.DecimalPlaces = byte.Parse(field.Subfields[2]);

                            break;
                        }
                    case 'R':
                        {
                            Ecr.Id = field.Subfields[0];

                            break;
                        }
                    case 'T':
                        {
                            // A T field with no subfields resets the receipts to
                            // ReceiptArrayProperty.Default rather than keeping the previous array.
                            Receipt.Array = hasSub ? field.Subfields : ReceiptArrayProperty.Default;

                            break;
                        }
                }
            }
        }

        protected override void Init()
        {
            Session.Set(-1);
            Amount.Set(0m, 2, 978);
            Ecr.Set(null);
            // The cast selects the string[] overload of Set for the null argument.
            Receipt.Set((string[])null);
            MAC.Mac = null;
        }

        //constructors

        public ResendOneMessage(Enums.Protocols protocol = Enums.Protocols.Default, bool callInit = true) :
            base(Enums.Directions.Ecr, protocol, callInit)
        {
        }

        public ResendOneMessage(string[] fields, Enums.Protocols protocol = Enums.Protocols.Default, bool nullFirst = false) :
            base(fields, Enums.Directions.Ecr, protocol, nullFirst)
        {
        }
    }
}
