/*
 * Runs a control message over a device link through the shared simple flow and exposes the message
 * under its concrete type.
 */
using System;
using System.Runtime.InteropServices;

namespace com.bratanix
{
    [Guid("46101839-42C7-464F-ADAB-3E9ACA3B94E4")]
    public class ControlFlow : SimpleFlowBase
    {
        public ControlMessage Message { get; }
        public ControlFlow(DeviceLink devLink, ControlMessage msg) : base(devLink, msg)
        {
            Message = msg;
        }
    }
}
