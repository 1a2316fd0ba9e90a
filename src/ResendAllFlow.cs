/*
 * Asks the device to resend every stored result. The request is written once. Each incoming result
 * is then read, acknowledged, and followed by another read until a result arrives with session 0
 * and zero amount. Every received message and acknowledgement is added to Dialogue. Success
 * returns the last response code. An error-code reply returns that code. A timeout, an invalid or
 * unexpected message, or a failed write returns Const.GenericError.
 */
using System;
using System.Runtime.InteropServices;

namespace com.bratanix
{
    [Guid("293DEB64-D9B0-4FA3-9558-5EB359DED410")]
    public class ResendAllFlow : MessageFlow
    {
        public ResendAllMessage Message { get; }
        public ResendAllFlow(DeviceLink devLink, ResendAllMessage msg) : base(devLink, msg)
        {
            SecTimeout = Const.ResendDefaultTimeout;
            Message = msg;
        }
        protected override int InnerProcess()
        {
            // -1 -> No connection
            int r = Const.GenericError;
            // Stale bytes are dropped before sending, so the first read cannot pick up an old
            // reply.
            DevLink.DiscardPendingData();
            if (DevLink.WriteMessage(Message))
            {
                int? err = null;
                MessageBase msg;
                DateTime start;
                ResultMessage rmsg;
                ResultMessage ack;
                do
                {
                    // The timeout restarts for every message, so a long resend sequence does not
                    // expire as long as each result arrives within SecTimeout.
                    start = DateTime.Now;
                    do
                        msg = DevLink.ReadMessage();
                    while (msg == null && DateTime.Now - start < TimeSpan.FromSeconds(SecTimeout));
                    // A null from a timeout is recorded too, before the check below.
                    Dialogue.Add(msg);
                    if (msg == null || !msg.IsValid())
                        // -1 -> No response
                        return r;
                    if ((rmsg = msg as ResultMessage) == null)
                    {
                        if (!(msg is ErrorCodeMessage emsg))
                            /* -1 -> No response */
                            return r;
                        return emsg.ErrorCode;
                    }
                    err = rmsg.RspCode;
                    DevLink.DiscardPendingData();
                    ack = rmsg.GetAckResultMessage();
                    Dialogue.Add(ack);
                    if (!DevLink.WriteMessage(ack))
                        /* -1 -> No ack send */
                        return r;
                } while (rmsg.Session.Number != 0 || (rmsg.TransData?.GetAmount(0) ?? 0M) != 0M);
                // A null RspCode on the final result falls back to the generic error.
                return err ?? r;
            }
            /* -1 -> No msg send */
            return r;
        }
    }
}
