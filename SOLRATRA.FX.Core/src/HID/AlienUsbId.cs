namespace SOLRATRA.FX.Core.HID
{
    /// <summary>
    /// USB product ids of the wireless mice: the one reached through its RF link, and the one in
    /// Bluetooth LE mode.
    /// </summary>
    public enum AlienUsbId
    {
        CyberelBtUsbWiredUsbPID = 0x302B,
        CyberelPurplePidBTLE = 0x302C,
    }
}
