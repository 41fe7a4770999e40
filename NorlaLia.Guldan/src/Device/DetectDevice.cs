namespace NorlaLia.Core.Device
{
    using NorlaLia.Core.Common;
    using NorlaLia_Common;

    /// <summary>
    /// Recognises the Guldan mouse by its USB ids.
    /// </summary>
    internal static class DetectDevice
    {
        /// <summary>
        /// True for VID 0x0461 with PID 0x4EC0 or 0x4E9D; pVid and pPid stay zero otherwise.
        /// </summary>
        public static bool isOurDevice(string interfaceName, DeviceRepository deviceRepository, out ushort pVid, out ushort pPid)
        {
            pVid = 0;
            pPid = 0;

            if (DeviceDiscovery.GetDeviceInformation(interfaceName, out ushort vid, out ushort pid, out _, out _, out _, out _))
            {
                if (vid == 0x0461 && (pid == 0x4EC0 || pid == 0x4E9D))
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
