/*
 * Message severities as bit flags, so values combine: Warning | Error gives 6.
 */
using System;

namespace CalvaVo.Utilities
{
    [Flags]
    public enum MessageType
    {
        Info = 1,
        Warning = 2,
        Error = 4
    }
}
