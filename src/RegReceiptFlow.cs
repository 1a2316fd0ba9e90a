/*
 * Runs a RegReceipt message over a device link through the shared simple flow and exposes the
 * message under its concrete type.
 */
using System;
using System.Runtime.InteropServices;

namespace com.bratanix
{
    [Guid("B8E72972-841F-41CD-8CC6-D8D7B8C8B6D7")]
    public class RegReceiptFlow : SimpleFlowBase
    {
        public RegReceiptMessage Message { get; }
        public RegReceiptFlow(DeviceLink devLink, RegReceiptMessage msg) : base(devLink, msg)
        {
            Message = msg;
        }
    }
}
