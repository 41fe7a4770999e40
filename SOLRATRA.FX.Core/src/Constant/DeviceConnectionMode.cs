using System;

namespace SOLRATRA.FX.Core.Constant
{
    /// <summary>
    /// Flags, so a device can report several connection modes.
    /// </summary>
    [Flags]
    public enum DeviceConnectionMode
    {
        Usb = 1 << 0,
        Bluetooth = 1 << 1,
        RF24 = 1 << 2,
    }
}
