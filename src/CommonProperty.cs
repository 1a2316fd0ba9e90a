/*
 * Base class that keeps the MessageBase given at construction, which the derived properties write
 * their fields into.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace com.bratanix
{
    [Guid("D2016E4C-732B-4326-842C-309B1544B2B0")]
    public class CommonProperty
    {
        public MessageBase Message { get; }
        public CommonProperty(MessageBase msg)
        {
            Message = msg;
        }
    }
}
