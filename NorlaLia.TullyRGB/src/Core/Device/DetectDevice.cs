namespace NorlaLia.Core.Device
{
    using NorlaLia.Core.Common;
    using NorlaLia_Common;

    /// <summary>
    /// Recognises the TullyRGB keyboard's interface by its USB ids, usage and collection.
    /// </summary>
    internal static class DetectDevice
    {
        /// <summary>
        /// True for VID 0x04F2 with PID 0x1968 on usage and collection 0x41, as for the Martell; pVid
        /// and pPid stay zero otherwise.
        /// </summary>
        public static bool isOurDevice(string interfaceName, DeviceRepository deviceRepository, out ushort pVid, out ushort pPid)
        {
            pVid = 0;
            pPid = 0;

            if (DeviceDiscovery.GetDeviceInformation(interfaceName, out ushort vid, out ushort pid, out ushort ucum, out ushort col, out _, out _))
            {
                if (vid == 0x04F2 && pid == 0x1968 && ucum == 0x41 && col == 0x41)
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
