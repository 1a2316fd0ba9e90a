/*
 * Requests one specific stored result in a single exchange through SimpleDialogue. A result reply
 * must repeat the request's amount, session, ECR id and receipt before it is acknowledged. An
 * error-code reply returns its code. Any other outcome returns Const.GenericError.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace com.bratanix
{
    [Guid("F321E126-F928-4F8C-AB86-931B22405EDE")]
    public class ResendOneFlow : MessageFlow
    {
        /// <summary>
        /// Read timeout in seconds for this flow.
        /// </summary>
        private const ushort DEF_TIMEOUT = 5;
        public ResendOneMessage Message { get; }
        public ResendOneFlow(DeviceLink devLink, ResendOneMessage msg) : base(devLink, msg)
        {
            SecTimeout = DEF_TIMEOUT;
            Message = msg;
        }
        protected override int InnerProcess()
        {
            // -1 -> No connection
            int r = Const.GenericError;
            var msg = SimpleDialogue(0);
            Dialogue.Add(msg);
            if (msg == null || !msg.IsValid())
                /* -1 -> No response */
                return r;
            if (!(msg is ResultMessage rmsg))
            {
                if (!(msg is ErrorCodeMessage emsg))
                    /* -1 -> No response */
                    return r;
                return emsg.ErrorCode;
            }
            // A missing TransData counts as amount zero. Any single mismatch returns the generic
            // error and sends no acknowledgement.
            if ((rmsg.TransData?.GetAmount(0) ?? 0M) != Message.Amount.Amount ||
                rmsg.Session.Number != Message.Session.Number ||
                rmsg.Ecr.Id != Message.Ecr.Id ||
                !rmsg.Receipt.Array.SequenceEqual(Message.Receipt.Array))
                /* -1 -> Response different than request */
                return r;

            DevLink.DiscardPendingData();
            var ack = rmsg.GetAckResultMessage();
            Dialogue.Add(ack);
            // The response code is returned only after the acknowledgement is written. A null code
            // gives the generic error.
            if (DevLink.WriteMessage(ack))
                return rmsg.RspCode ?? r;
            /* -1 -> No ack send */
            return r;
        }
    }
}
