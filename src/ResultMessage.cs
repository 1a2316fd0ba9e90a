/*
 * Models the result message that carries a transaction's outcome between terminal and register, in
 * either direction. Received fields are parsed by letter into property objects. The response code
 * (C), transaction data (D) and print data (P) are held on this class, and each has a setter that
 * also rewrites its field through ReplaceField. Init resets everything according to direction, and
 * GetAckResultMessage builds the register's acknowledgement from a received result.
 */
namespace com.bratanix
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;

    /// <summary>
    /// This message is send to the ECR from the EFTPOS to inform the ECR the transaction details and for request a approval from ECR and receipt printing
    /// Although it could be sent to the EFTPOS from the ECR (but not implemented approval for voids, transaction amendments or other minor transactions ECR-level)
    /// E.g.:
    /// RS999F010.00000.00QJ000500000001250630000994MASTER
    ///  E = acquirer
    /// RR<receiptString1>,<…>,<receiptStringn>E = acquirer pridat FLAG,<hash>
    /// </summary>
    [Guid("F827128F-E168-4B11-B7A6-F797C6FFA6A9")]
    public class ResultMessage : MessageBase
    {
        private const byte DEF_RSP = 0;
        private const byte RSP_LENGTH = 2;
        private const string RSP_FORMAT = "D2";

        //properties

        public override Enums.MessageType MsgType { get; } = Enums.MessageType.ResultOrAckResult;

        public SessionProperty Session { get; private set; }
        public EcrIdProperty Ecr { get; private set; }
        public AmountProperty Amount { get; private set; }
        public ReceiptArrayProperty Receipt { get; private set; }
        public CustomDataProperty Data { get; private set; }

        private byte? _rspCode = DEF_RSP;
        public byte? RspCode
        {
            get => _rspCode;
            // Non-null values pass through Field.LastDigits with RSP_LENGTH before they are
            // stored; null clears the code.
            private set => _rspCode = value != null ? (byte?)Field.LastDigits(value.Value, RSP_LENGTH) : null;
        }
        /// <summary>
        /// Sets RspCode and then replaces field C. A non-null code is written with format D2, so 5
        /// becomes "05"; null leaves C with no subfields. The default argument is DEF_RSP, not
        /// null.
        /// </summary>
        private void SetRspCode(byte? rspCode = DEF_RSP)
        {
            RspCode = rspCode;
            var field = new Field
            {
                Letter = 'C',
                Subfields = RspCode != null ? new[] { RspCode.Value.ToString(RSP_FORMAT) } : null
            };
            ReplaceField(field);
        }

        public TransDataProperty TransData { get; private set; }
        /// <summary>
        /// Serializes TransData into field D as 16 subfields in a fixed order: card type,
        /// transaction type, masked PAN, five amounts, bank id, terminal id, batch, RRN, STAN, auth
        /// code, date-time and status. UpdateProperties reads them back by these same indices, 0 to
        /// 15, so the two orders must match.
        /// </summary>
        private void SetTransData(TransDataProperty transData)
        {
            TransData = transData;
            var field = new Field { Letter = 'D' };
            if (TransData == null)
                field.Subfields = null;
            else
            {
                var transDataList = new List<string>{ TransData.CardType,
                    TransData.TxnType.ToString(TransDataProperty.TXN_TYPE_FORMAT),
                    TransData.CardPanMasked };
                // The five amounts occupy subfields 3 to 7 and are written with F0, which gives no
                // decimals. This matches the i + 3 offset used when parsing.
                for (var i = 0; i < 5; i++)
                {
                    transDataList.Add(TransData.GetAmount(i).ToString("F0"));
                }

                transDataList.AddRange(new[]{TransData.BankId.ToString(),
                    TransData.TerminalId, TransData.BatchNum.ToString(),
                    TransData.Rrn == null ? string.Empty : TransData.Rrn.ToString(),
                    TransData.Stan.ToString(),
                    TransData.AuthCode,
                    (TransData.DateTime ?? DateTime.Now).ToString(Const.DateTimeFormat),
                    TransData.Status.ToString() });
                field.Subfields = transDataList.ToArray();
            }
            ReplaceField(field);
        }

        public byte[] PrnData { get; private set; }
        /// <summary>
        /// Stores the raw bytes and writes field P as their text form from Helper.GetGreekString;
        /// UpdateProperties reverses this with Helper.GetGreekBytes.
        /// </summary>
        private void SetPrnData(byte[] prnData)
        {
            PrnData = prnData;
            var field = new Field { Letter = 'P', Subfields = prnData == null ? null : new[] { Helper.GetGreekString(prnData) } };
            ReplaceField(field);
        }

        //methods

        protected override void CreateComplexProperties()
        {
            base.CreateComplexProperties();

            Session = new SessionProperty(this);
            Ecr = new EcrIdProperty(this);
            Amount = Direction == Enums.Directions.Ecr ? new AmountProperty(this) : null;
            Receipt = new ReceiptArrayProperty(this);
            Data = new CustomDataProperty(this);
            TransData = null;
        }

        protected override void UpdateProperties()
        {
            foreach (var field in Fields)
            {
                #pragma warning disable CA1508

                var hasSub = field.Subfields?.Length > 0;

                #pragma warning restore CA1508

                switch (field.Letter)
                {
                    // E, N, O and Q are matched but not read into any property.
                    case 'E':
                        {
                            break;
                        }
                    case 'N':
                        {
                            break;
                        }
                    case 'O':
                        {
                            break;
                        }
                    case 'Q':
                        {
                            break;
                        }

                    //session number
                    case 'S':
                        {
                            Session.Number = int.Parse(field[0]);

                            break;
                        }
                    case 'R':
                        {
                            Ecr.Id = field[0];

                            break;
                        }
                    case 'F':
                        {
                            // Amount exists only for the Ecr direction, so F is skipped otherwise.
                            // Only the value is read, and DecimalPlaces and Currency are cleared
                            // to null.
                            if (hasSub && Amount != null)
                            {
                                Amount.Amount = decimal.Parse(field[0], System.Globalization.CultureInfo.InvariantCulture);
                                Amount.DecimalPlaces = null;
                                Amount.Currency = null;
                            }

                            break;
                        }
                    case 'T':
                        {
                            Receipt.Array = hasSub ? field.Subfields : ReceiptArrayProperty.Default;

                            break;
                        }
                        case 'M':
                        {
                            Data.Text = hasSub ? field.Subfields[0] : null;

                            break;
                        }
                    case 'C':
                        {
                            // A C field without subfields clears the code. Otherwise byte.Parse
                            // runs and the setter applies Field.LastDigits.
                            RspCode = hasSub ?
                                (byte?)byte.Parse(field[0]) : null;

                            break;
                        }
                    case 'D':
                        {
                            // TransData is rebuilt from scratch for each D field. A D field with
                            // no subfields leaves it null, and SetTransData then writes D back
                            // with no subfields.
                            TransData = null;
                            if (hasSub)
                            {
                                TransData = new TransDataProperty(this) { CardType = field[0] };
                                // Every element after the card type is optional and index-checked.
                                // Example: for subfields ["CT", "1", "****1234"], only those three
                                // are set; BankId, BatchNum, Stan and Status become 0, TerminalId
                                // and AuthCode become empty, and Rrn and DateTime become null.
                                TransData.TxnType = field.Length > 1 ? field[1].ParseWithDefault<byte>() : (byte)0;
                                TransData.CardPanMasked = field.Length > 2 ? field[2] : string.Empty;
                                TransData.BankId = field.Length > 8 ? field[8].ParseWithDefault<ushort>() : (ushort)0;
                                TransData.TerminalId = field.Length > 9 ? field[9] : string.Empty;
                                TransData.BatchNum = field.Length > 10 ? field[10].ParseWithDefault<uint>() : 0;
                                TransData.Rrn = field.Length > 11 ? field[11].ParseWithDefault<decimal>() : (decimal?)null;
                                TransData.Stan = field.Length > 12 ? field[12].ParseWithDefault<uint>() : 0;
                                TransData.AuthCode = field.Length > 13 ? field[13] : string.Empty;
                                TransData.Status = field.Length > 15 ? field[15].ParseWithDefault<byte>() : (byte)0;
                                for(var i = 0; i < 5; i++)
                                {
                                    var amount = ((field.Length > i + 3) ? field[i + 3] : string.Empty).ParseWithDefault<int>();
                                    TransData.SetAmount(i, amount);
                                }
                                // A date that Helper.GetDateTime rejects with an exception becomes
                                // a null DateTime instead of failing the whole message.
                                try
                                {
                                    TransData.DateTime = field.Length > 14 ?
                                        Helper.GetDateTime(field[14], true) : (DateTime?)null;
                                }
                                catch
                                {
                                    TransData.DateTime = null;
                                }
                            }
                            // SetTransData writes D back in its own layout, so a short D field is
                            // re-emitted with all 16 subfields filled from the defaults.
                            SetTransData(TransData);

                            break;
                        }
                    case 'P':
                        {
                            PrnData = hasSub ? Helper.GetGreekBytes(field[0]) : null;

                            break;
                        }
                }
            }
        }

        protected override void Init()
        {
            Session.Set(-1);
            Ecr.Set(null);
            // Only the Ecr direction keeps an Amount; for EftPos it is set to null, matching
            // CreateComplexProperties.
            if(Direction == Enums.Directions.Ecr)
            {
                Amount.Set(0m, 2, 978);
            }
            else
            {
                Amount = null;
            }
            Receipt.Set((string[])null);
            Data.Set(null);
            // RspCode defaults to DEF_RSP (0) when the direction is not Ecr. For Ecr it defaults
            // to null, so field C is written without subfields.
            SetRspCode(Direction != Enums.Directions.Ecr ? DEF_RSP : (byte?) null);
            SetTransData(null);
            SetPrnData(null);
        }

        //constructors

        public ResultMessage(Enums.Directions direction, Enums.Protocols protocol = Enums.Protocols.Default) : base(direction, protocol, true)
        {
        }

        public ResultMessage(string[] fields, Enums.Directions direction, Enums.Protocols protocol = Enums.Protocols.Default) :
            base(fields, direction, protocol, false)
        {
        }

        /// <summary>
        /// Get Acknowledge ResultMessage
        /// </summary>
        /// <returns></returns>
        public ResultMessage GetAckResultMessage()
        {
            // The acknowledgement is always built with the Ecr direction, which is what gives it a
            // non-null Amount to set.
            var ackMsg = new ResultMessage(Enums.Directions.Ecr, Enums.Protocols.Default);
            ackMsg.Session.Set(Session.Number);
            ackMsg.Ecr.Set(Ecr.Id);
            // Only the first of the five transaction amounts is copied, or 0 when there is no
            // TransData, with null passed for the other two Set parameters. Data, TransData and
            // print data are not copied, and RspCode stays null as Init leaves it for Ecr.
            ackMsg.Amount.Set(TransData?.GetAmount(0) ?? 0, null, null);
            ackMsg.Receipt.Set(Receipt.Array);

            return ackMsg;
        }
    }
}
