/*
 * Declares the register-facing control interface for a payment terminal. It covers opening and
 * closing a link to a host and port with a master key, plus echo, initialisation, session key
 * change, unbinding, register clean-up, sending an amount and asking for one or all past
 * transactions again. Almost every operation comes as a pair of overloads that both return an int:
 * one also returns a Dialog through an out parameter and the other does not.
 */
namespace com.bratanix
{
    using System.Runtime.InteropServices;

    [Guid("467EDCB0-3257-4A1E-92F5-278CF63439FE")]
    public interface IEFTPOS
    {
        DeviceLink DeviceLink { get; }

        void Test();

        bool Open(string host, ushort port, byte[] masterKey, bool connect = false,
            string ecrId = null, string terminalId = null);

        void Close();

        DeviceLink CreateDeviceLink(string host, ushort port, byte[] masterKey, bool connect = false,
            string ecrId = null, string terminalId = null);

        int Echo(string text, out Dialog dialog);
        int Echo(string text);

        int InitEFT(string taxId, out Dialog dialog);
        int InitEFT(string taxId = null);

        int SetSessionKey(byte[] newKey, out Dialog dialog);
        int SetSessionKey(byte[] newKey);

        int UnbindPOS(bool unbind, out Dialog dialog);
        int UnbindPOS(bool unbind);

        int CleanReg(int reg, out Dialog dialog);
        int CleanReg(int reg = 0);

        /// <summary>
        /// Returns a message of the type taken by the SendAmountEUR(msg) overloads, with the same
        /// parameters as the direct SendAmountEUR calls. This lets a caller build a message first
        /// and send it in a separate call.
        /// </summary>
        AmountRegRMessageBase PrepareAmountEUR(float amount,
                string dt,
                string operator_ = null,
                string receipt = null,
                string data = null,
                int session = -1,
                Enums.MessageType type = Enums.MessageType.AmountOrConfirmed);

        int SendAmountEUR(float amount, out Dialog dialog,
                string dt,
                string operator_ = null,
                string receipt = null,
                string data = null,
                int session = -1,
                Enums.MessageType type = Enums.MessageType.AmountOrConfirmed);

        int SendAmountEUR(float amount,
                string dt,
                string operator_ = null,
                string receipt = null,
                string data = null,
                int session = -1,
                Enums.MessageType type = Enums.MessageType.AmountOrConfirmed);

        int SendAmountEUR(AmountRegRMessageBase msg, out Dialog dialog);
        int SendAmountEUR(AmountRegRMessageBase msg);

        #region Resend upon reception failures

        int ResendOne(AmountMessage msg, out Dialog dialog);
        int ResendOne(AmountMessage msg);

        /// <summary>
        /// ResendAll needs only the start date-time string, while ResendOne takes a whole
        /// AmountMessage to identify the transaction.
        /// </summary>
        int ResendAll(string dt, out Dialog dialog);
        int ResendAll(string dt);

        #endregion
    }
}
