/*
 * Holds the details of a card transaction for reading. Each setter normalizes its input as it
 * stores it: numeric values pass through Field.LastDigits with the field's digit count, and
 * strings pass through Field.Adjust with a maximum, a minimum and a fill character. Unlike the
 * other property classes, it has no Set and writes nothing into the message.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace com.bratanix
{
    [Guid("C1989218-1126-4CBD-8615-D7AA31947239")]
    public class TransDataProperty : CommonProperty
    {
        const int CARD_TYPE_LENGTH = 20;

        public const byte DEF_TXN_TYPE = 0;
        public const int TXN_TYPE_LENGTH = 2;

        const int MIN_CARD_LENGTH = 14;
        const int MAX_CARD_LENGTH = 19;

        public const int BANK_ID_LENGTH = 3;

        const int TERMINAL_ID_LENGTH = 8;

        public const int BATCH_NUM_LENGTH = 6;

        public const int RRN_LENGTH = 12;

        public const int STAN_LENGTH = 6;

        public const int MIN_AUTH_CODE_LENGTH = 6;
        public const int MAX_AUTH_CODE_LENGTH = 8;

        public const int STATUS_LENGTH = 1;

        string _cardType;
        public string CardType
        {
            get { return _cardType; }
            protected internal set { _cardType = Field.Adjust(value, CARD_TYPE_LENGTH, 0, false, ' '); }
        }

        /// <summary>
        /// Yields D2, so a transaction type of 5 formats as 05.
        /// </summary>
        public static readonly string TXN_TYPE_FORMAT = string.Format("D{0}", TXN_TYPE_LENGTH);
        byte _txnType = DEF_TXN_TYPE;
        public byte TxnType
        {
            get { return _txnType; }
            protected internal set { _txnType = (byte)Field.LastDigits(value, TXN_TYPE_LENGTH); }
        }

        /// <summary>
        /// Fourteen asterisks, matching MIN_CARD_LENGTH.
        /// </summary>
        static readonly string DEF_CARD = string.Empty.PadLeft(MIN_CARD_LENGTH, '*');
        string _cardPanMasked = DEF_CARD;
        public string CardPanMasked
        {
            get { return _cardPanMasked; }
            // Unlike the other string fields, this one passes a nonzero minimum, MIN_CARD_LENGTH,
            // and '*' as fill to Field.Adjust.
            protected internal set { _cardPanMasked = Field.Adjust(value, MAX_CARD_LENGTH, MIN_CARD_LENGTH, false, '*'); }
        }


        /// <summary>
        /// Five amount slots addressed by index; an index outside 0 to 4 throws
        /// IndexOutOfRangeException. SetAmount uses RRN_LENGTH, twelve, as the digit count, the
        /// same width AmountProperty uses.
        /// </summary>
        decimal[] _amounts = new decimal[5];
        public decimal GetAmount(int index) => _amounts[index];
        public void SetAmount(int index, decimal value)
        {
            _amounts[index] = Field.LastDigits(value, RRN_LENGTH);
        }

        
        ushort _bankId;
        public ushort BankId
        {
            get { return _bankId; }
            protected internal set { _bankId = (ushort)Field.LastDigits(value, BANK_ID_LENGTH); }
        }

        
        string _terminalId = string.Empty;
        public string TerminalId
        {
            get { return _terminalId; }
            protected internal set { _terminalId = Field.Adjust(value, TERMINAL_ID_LENGTH, 0, false, ' '); }
        }

        
        uint _batchNum;
        public uint BatchNum
        {
            get { return _batchNum; }
            protected internal set { _batchNum = (uint)Field.LastDigits(value, BATCH_NUM_LENGTH); }
        }

        decimal? _rrn = null;
        public decimal? Rrn
        {
            get { return _rrn; }
            // Null stays null rather than becoming zero.
            protected internal set { _rrn = value == null ? (decimal?)null : Field.LastDigits((decimal)value, RRN_LENGTH); }
        }

        uint _stan = 0;
        public uint Stan
        {
            get { return _stan; }
            protected internal set { _stan = (uint)Field.LastDigits(value, STAN_LENGTH); }
        }

        string _authCode = string.Empty;
        public string AuthCode
        {
            get { return _authCode; }
            // AuthCode passes both its minimum and maximum lengths, 6 and 8, to Field.Adjust.
            protected internal set { _authCode = Field.Adjust(value, MAX_AUTH_CODE_LENGTH, MIN_AUTH_CODE_LENGTH, false, ' '); }
        }

        DateTime? _dateTime = null;
        public DateTime? DateTime
        {
            get { return _dateTime; }
            // Stored as given, with no normalization.
            protected internal set { _dateTime = value; }
        }

        byte _status = 0;
        public byte Status
        {
            get { return _status; }
            protected internal set { _status = (byte)Field.LastDigits(value, STATUS_LENGTH); }
        }

        public TransDataProperty(MessageBase msg) : base(msg)
        {

        }

    }
}
