/*
 * Holds the protocol's enumerations for message direction, message type, protocol variant and
 * control command. Each MessageType value is the character code of the letter that tags that kind
 * of message. For example, ResendAll is 'L' and ResendOne is 'O', as in their documented examples.
 */
namespace com.bratanix
{
    using System.Runtime.InteropServices;

    [Guid("7B1FFB36-F628-438B-A258-E6512F89223E")]
    public static class Enums
    {
        public enum Directions : byte
        {
            /// <summary>
            /// Ecr is 0, so an unset Directions value means the register side.
            /// </summary>
            Ecr = 0,
            EftPos = 1
        }

        public enum MessageType : byte
        {
            // ReSharper disable InconsistentNaming

            AmountOrConfirmed = (byte) 'A',
            ResultOrAckResult = (byte) 'R',
            ErrorOrSuccess = (byte) 'E',
            Control = (byte) 'U',
            Echo = (byte) 'X',
            RegReceipt = (byte) 'W',
            ResendOne = (byte) 'O',
            ResendAll = (byte) 'L',
            AmountInstalm = (byte) 'I',
            AmountRefund = (byte) 'Z',
            AmountVoid = (byte) 'V',
            AmountCompletion = (byte) 'P',
            AmountMail = (byte) 'M'

            // ReSharper restore InconsistentNaming
        }

        public enum Protocols : byte
        {
            Default = 1,
            EcrPrint = 2
        }

        public enum Commands : byte
        {
            Empty = 0,
            UnbindPOS = 1,
            MAC_K = 2,
            CleanReg = 3
        }
    }
}
