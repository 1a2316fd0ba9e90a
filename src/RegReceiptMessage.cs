/*
 * Defines the receipt-registration message as a subclass of AmountRegRMessageBase. It fixes the
 * message type to RegReceipt and the direction to Ecr, and leaves field layout and parsing to the
 * base class.
 */
namespace com.bratanix
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Data: F<amount><CR><CC><CD><BG><PI><AA><AI>
    /// E.g.:
    /// F010,00 978 02 00NO00403S6
    /// FX,XX [+/-]   978  02   00NO00403S6
    /// to inform the Terminal Agent for the transaction result (SUCCESS or FAILURE)
    /// The messege should be sent in both sides as confirmation
    /// </summary>
    // ReSharper disable once RedundantExtendsListEntry
    [Guid("E1D8B44B-7542-4C0D-92F5-0BD7D43EBD73")]
    public class RegReceiptMessage : AmountRegRMessageBase
    {
        //properties

        public override Enums.MessageType MsgType { get; } = Enums.MessageType.RegReceipt;

        //constructors

        public RegReceiptMessage(Enums.Protocols protocol = Enums.Protocols.Default) : base(Enums.Directions.Ecr, protocol)
        {
        }

        /// <summary>
        /// Builds the message from fields that are already split. The direction is set to Ecr
        /// whichever side produced the fields.
        /// </summary>
        public RegReceiptMessage(string[] fields, Enums.Protocols protocol = Enums.Protocols.Default) : base(fields, Enums.Directions.Ecr, protocol)
        { }
    }
}
