/*
 * Models the request asking the terminal to resend every transaction from a given date and time
 * onward. Parsed fields are copied by letter into property objects: the register id comes from R
 * and the date-time from D. The MAC is never read from the fields. It is only produced by Process,
 * which computes it before the base processing runs.
 */
namespace com.bratanix
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Data: Resend all transactions that beginning after specific date and time, which derived from the field “all Trans” or throw a plurality of messages complete the field “receipts”.(max= 4)
    /// E.g.:
    /// LR00006D1211081504
    /// LXXXXXXDDMMYYHHMM
    ///     Sending all transactions from 11/08/2012 15:04
    ///     Sending all transactions that are unknown to the POS
    ///     (in the sense older than last transactions, which are here included).
    ///   
    /// The response message is:
    /// <R><S><F><D/T><M><C><P><MAC>
    /// </summary>
    [Guid("2FB9A597-F9D1-4311-9721-C3016D7F60EC")]
    public class ResendAllMessage : MessageBase
    {
        //properties

        public override Enums.MessageType MsgType { get; } = Enums.MessageType.ResendAll;

        public EcrIdProperty Ecr { get; private set; }
        public DateTimeProperty CurDateTime { get; private set; }
        public MACProperty MAC { get; private set; }

        protected override void CreateComplexProperties()
        {
            base.CreateComplexProperties();

            Ecr = new EcrIdProperty(this);
            CurDateTime = new DateTimeProperty(this);
            MAC = new MACProperty(this);
        }

        /// <summary>
        /// Walks the parsed fields in order and ignores letters other than R and D. If a letter
        /// appears twice, the later occurrence overwrites the value set by the earlier one.
        /// </summary>
        protected override void UpdateProperties()
        {
            foreach (var field in Fields)
            {
                switch (field.Letter)
                {
                    case 'R':
                        {
                            Ecr.Id = field[0];

                            break;
                        }
                    case 'D':
                        {
                            // Any exception from Helper.GetDateTime propagates to the caller here,
                            // with no fallback to null.
                            CurDateTime.When = Helper.GetDateTime(field[0], true);

                            break;
                        }
                }
            }
        }

        protected override void Init()
        {
            Ecr.Set(null);
            CurDateTime.Set(null);
            // Clearing the MAC keeps a message from holding a MAC built over earlier data until
            // Process computes a fresh one.
            MAC.Mac = null;
        }

        public override int Process()
        {
            MAC.Compute();

            return base.Process();
        }

        //constructors

        public ResendAllMessage(Enums.Protocols protocol = Enums.Protocols.Default, bool callInit = true) : base(Enums.Directions.Ecr, protocol, callInit)
        {
        }

        public ResendAllMessage(string[] fields, Enums.Protocols protocol = Enums.Protocols.Default, bool nullFirst = false) :
            base(fields, Enums.Directions.Ecr, protocol, nullFirst)
        {
        }
    }
}
