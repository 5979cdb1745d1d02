/*
 * Combinable bit flags for app problem states; None means no flag set.
 */
using System;

namespace Miracle.Enum
{
    [Flags]
    public enum State
    {
        None = 0,
        InternetNotConnected = 1,
        DeviceNotConnected = 2,
        ServerError = 4,
        Initializing = 8
    };
}
