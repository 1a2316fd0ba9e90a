/*
 * Runs one send-and-reply exchange for derived flows and turns the reply into a result code, with
 * -1 for any reply that is missing, invalid or carries no error code.
 */
using System;
using System.Runtime.InteropServices;


namespace com.bratanix
{
    [Guid("DA8C7CCD-E0D5-4F23-A17D-E01A2A335CBF")]
    public abstract class SimpleFlowBase : MessageFlow
    {
        protected SimpleFlowBase(DeviceLink devLink, MessageBase msg) : base(devLink, msg)
        {
        }

        protected override int InnerProcess()
        {
            MessageBase msg = SimpleDialogue(0);
            // Added before the checks below, so invalid replies are still logged.
            Dialogue.Add(msg);
            if (msg == null) return Const.GenericError;
            if (!msg.IsValid()) return Const.GenericError;
            ErrorCodeMessage errorCodeMessage = msg as ErrorCodeMessage;
            // A valid reply of another message type also yields -1.
            if (errorCodeMessage == null) return Const.GenericError;
            return errorCodeMessage.ErrorCode;
        }
    }
}
