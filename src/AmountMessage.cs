/*
 * Amount message whose message type is set once at construction. The two constructors without a
 * type use AmountOrConfirmed. Field handling, defaults and the MAC all come from the base class.
 */
using System.Runtime.InteropServices;

namespace com.bratanix
{
    [Guid("6F9688B4-CE1C-45B6-A03C-A3BB5DF5A43C")]
    public class AmountMessage : AmountRegRMessageBase
    {
        /// <summary>
        /// Set only by the constructors. It can differ from AmountOrConfirmed when a caller passes
        /// another type explicitly.
        /// </summary>
        public override Enums.MessageType MsgType { get; }
        public AmountMessage(Enums.MessageType msgType, Enums.Directions direction, Enums.Protocols protocol = Enums.Protocols.Default) : base(direction, protocol) { MsgType = msgType; }
        public AmountMessage(Enums.MessageType msgType, string[] fields, Enums.Directions direction, Enums.Protocols protocol = Enums.Protocols.Default) : base(fields, direction, protocol) { MsgType = msgType; }
        public AmountMessage(Enums.Directions direction, Enums.Protocols protocol = Enums.Protocols.Default) : this(Enums.MessageType.AmountOrConfirmed, direction, protocol) { }
        public AmountMessage(string[] fields, Enums.Directions direction, Enums.Protocols protocol = Enums.Protocols.Default) : this(Enums.MessageType.AmountOrConfirmed, fields, direction, protocol) { }
    }
}
