/*
 * Runs request/reply exchanges with the terminal over a DeviceLink and turns the outcome into an
 * integer result code. MessageFlow.Process checks that the request starts from the ECR and starts
 * a new Dialog holding it. It then runs the subclass's InnerProcess and pauses two seconds before
 * returning. SimpleDialogue clears stale input, sends the request and polls for a single reply.
 * EchoFlow compares the echoed text, while AmountFlow checks the confirmation, waits for a result,
 * acknowledges it and returns its response code.
 */
using System;
using System.IO;
using System.Threading;
using static com.bratanix.Enums;

namespace com.bratanix
{
    [System.Runtime.InteropServices.Guid("078E6A37-AFF6-45BA-8DC2-9FD2680D2E40")]
    public class AmountFlow : MessageFlow
    {
        public AmountMessage Message { get; }

        private const ushort DEF_TIMEOUT1 = 150;
        private ushort _secTimeout1 = DEF_TIMEOUT1;
        public ushort SecTimeout1
        {
            get => _secTimeout1;
            // Zero maps back to the 150-second default.
            set => _secTimeout1 = (value == 0) ? DEF_TIMEOUT1 : value;
        }

        public AmountFlow(DeviceLink devLink, AmountMessage msg) : base(devLink, msg) 
        {
            Message = msg;
        }

        protected override int InnerProcess()
        {
            int ret = Const.GenericError;
            MessageBase respMsg;

            // Send message
            respMsg = SimpleDialogue();
            // The reply is recorded even when null, so a timeout shows up as a null entry in
            // Dialogue.
            Dialogue.Add(respMsg);
            
            if (respMsg == null || !respMsg.IsValid())
                return ret;

            if (respMsg is AmountMessage requestMsg) // Validate result message
            {
                // The first reply must repeat the request's type, amount, session number, ECR id
                // and receipt; any mismatch gives Const.GenericError.
                if (!(requestMsg.MsgType == Message.MsgType && requestMsg.Amount.Amount == Message.Amount.Amount &&
                      requestMsg.Session.Number == Message.Session.Number && requestMsg.Ecr.Id == Message.Ecr.Id) ||
                    requestMsg.Receipt != Message.Receipt)
                    return ret;
            }
            else if (respMsg is ErrorCodeMessage error) // Error handling
                return error.ErrorCode;
            else
                return ret;

            // From here the terminal has confirmed, so failures return -2. An ErrorCodeMessage on
            // the second read gives ret*1000 minus its code, e.g. code 5 gives -2005.
            ret = Const.ErrorAfterConfirmation; // Potential error after posting result
            // Wait for EFTPOS to be ready (read 00101 again)
            var t = DateTime.Now;
            // The result wait uses SecTimeout1 (150 s by default), not SecTimeout.
            do
            {
                respMsg = DevLink.ReadMessage();
            }
            while (respMsg == null && DateTime.Now - t < TimeSpan.FromSeconds(SecTimeout1));
            Dialogue.Add(respMsg);

            if (respMsg == null || !respMsg.IsValid())
                return ret;

            if (respMsg is ResultMessage resultMsg)
            {
                // Validate result message
                if (resultMsg.Session.Number != Message.Session.Number)
                    return ret;

                ret = Const.GenericError; // Error after posting result
                // Stale input is drained before sending the acknowledgement.
                DevLink.DiscardPendingData();
                ResultMessage repl = resultMsg.GetAckResultMessage();
                Dialogue.Add(repl);

                //* send 00201, DeviceLink.Write() can also stop, beware of "big" endian/network order & check reponse code 000 pos ack, 011 transaction completed
                if (!DevLink.WriteMessage(repl))
                    return ret;

                // The terminal's response code is returned as is; with no code, the result is -1.
                return resultMsg.RspCode.HasValue ? (int)resultMsg.RspCode : ret;
            }

            // Potential error handling (of 001100 readMessage)
            if (respMsg is ErrorCodeMessage errorMsg)
                return ret * 1000 - errorMsg.ErrorCode;

            return ret;
        }
    }


    // ECHO  000000300100
    // RESP  001003001000113
    [System.Runtime.InteropServices.Guid("ED18BD38-628C-4607-BC41-5F9E6F49D87D")]
    public class EchoFlow : MessageFlow
    {
        public EchoMessage Message { get; }

        public EchoFlow(DeviceLink devLink, EchoMessage msg) : base(devLink, msg)
        {
            Message = msg;
        }

        protected override int InnerProcess()
        {
            var msg = SimpleDialogue();
            Dialogue.Add(msg);

            int ret = Const.GenericError;

            if (msg == null || !msg.IsValid())
                return ret;

            // Validate result message
            if (!(msg is EchoMessage resultMsg))
            {
                // Potential error handling
                if (msg is ErrorCodeMessage errorMsg)
                    return errorMsg.ErrorCode;

                return ret;
            }

            // TerminalId is taken from the reply before the text check, so a mismatched echo still
            // updates it.
            DevLink.TerminalId = resultMsg.TerminalId;
            // Only an exact text match counts as success.
            return resultMsg.Text == Message.Text ? Const.Success : ret;
        }
    }

    [System.Runtime.InteropServices.Guid("B96B677F-B93A-49E0-86C7-3A8C8C6A84EE")]
    public abstract class MessageFlow
    {
        private const int DELAY_AFTER_PROCESSING = 2000;
        private const ushort DEF_TIMEOUT = 2;

        private ushort _secTimeout = DEF_TIMEOUT;
        public ushort SecTimeout
        {
            get => _secTimeout;
            // Zero maps back to the 2-second default.
            set => _secTimeout = (value == 0) ? DEF_TIMEOUT : value;
        }

        public DeviceLink DevLink { get; private init; }
        public MessageBase Message { get; }
        public Dialog Dialogue { get; private set; }

        protected abstract int InnerProcess();

        protected MessageFlow(DeviceLink devLink, MessageBase msg)
        {
            if (devLink == null || msg == null)
                throw new ArgumentNullException(devLink == null ? nameof(devLink) : nameof(msg));

            DevLink = devLink;
            Message = msg;
        }

        public int Process()
        {
            // Validations
            if (DevLink == null)
                throw new ArgumentNullException(nameof(DevLink));
            if (Message == null)
                throw new ArgumentNullException(nameof(Message));
            // Only flows whose request goes from the ECR are accepted.
            if (Message.Direction != Directions.Ecr)
                throw new ArgumentException("Flow must be started from ECR");
            if (!Message.IsValid())
                throw new InvalidDataException();

            // Each Process call starts a new Dialog; earlier dialogs are not reused.
            Dialogue = new();
            Dialogue.Add(Message);

            // The fixed two-second pause that follows applies to every outcome, success or error.
            var ret = InnerProcess();

            // Add extra delay for response processing
            Thread.Sleep(DELAY_AFTER_PROCESSING);
            return ret;
        }

        protected MessageBase SimpleDialogue(ushort secTimeout = 0)
        {
            // Zero means "use SecTimeout".
            if (secTimeout == 0)
                secTimeout = SecTimeout;
            
            // Leftover input is cleared first so an old reply is not taken as the answer to this
            // request.
            DevLink.DiscardPendingData();

            // A failed write gives null, the same result callers see on a timeout.
            if (!DevLink.WriteMessage(Message))
                return null;

            // Wait for the response
            var t = DateTime.Now;
            MessageBase msg;
            do
            {
                // ReadMessage returns null at once when nothing is waiting, so this loops until a
                // message arrives or the timeout passes.
                msg = DevLink.ReadMessage();
            }
            while (msg == null && DateTime.Now - t < TimeSpan.FromSeconds(secTimeout));

            return msg;
        }
    }

    [System.Runtime.InteropServices.Guid("2C68E898-E922-4A6E-B348-C819766DA2BC")]
    public class Dialog
    {
        /// <summary>
        /// Keeps messages in the order they were added; entries can be null.
        /// </summary>
        private System.Collections.Generic.List<MessageBase> Messages { get; init; } = new ();

        /// <summary>
        /// An out-of-range index throws ArgumentOutOfRangeException from the list.
        /// </summary>
        public MessageBase this[int index] => Messages[index];
        public MessageBase Get(int index) => Messages[index];
        public int Count => Messages.Count;

        public void Add(MessageBase msg) => Messages.Add(msg);
    }
}
