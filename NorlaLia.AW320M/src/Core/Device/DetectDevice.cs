namespace NorlaLia.Core.Device
{
    using NorlaLia.Core.Common;
    using NorlaLia_Common;
    using SOLRATRA.FX.Core.HID;

    /// <summary>
    /// Recognises the AW320M mouse by its USB ids.
    /// </summary>
    internal static class DetectDevice
    {
        /// <summary>
        /// True for VID 0x413C with the mouse's PID 0x302A, the PID it has on its RF link or the one
        /// it has in Bluetooth LE mode; pVid and pPid stay zero otherwise.
        /// </summary>
        public static bool isOurDevice(string interfaceName, DeviceRepository deviceRepository, out ushort pVid, out ushort pPid)
        {
            pVid = 0;
            pPid = 0;

            if (DeviceDiscovery.GetDeviceInformation(interfaceName, out ushort vid, out ushort pid, out _, out _, out _, out _))
            {
                if (vid == 0x413C && (pid == 0x302A || pid == (ushort)AlienUsbId.CyberelBtUsbWiredUsbPID || pid == (ushort)AlienUsbId.CyberelPurplePidBTLE))
                {
                    pVid = vid;
                    pPid = pid;
                    return true;
                }
            }

            return false;
        }
    }
}
