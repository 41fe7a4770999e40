/*
 * Decides whether a device interface is one this program handles, by reading its identifiers
 * through DeviceDiscovery and matching them against fixed expected values.
 */
namespace NorlaLia.Core.Device
{
    using NorlaLia.Core.Common;
    using NorlaLia_Common;

    /// <summary>
    /// Class is responsible for detecting the device.
    /// </summary>
    internal static class DetectDevice
    {
        public static bool isOurDevice(string interfaceName, DeviceRepository deviceRepository, out ushort pVid, out ushort pPid)
        {
            // Both out values are zeroed first, so an interface that cannot be read or fails a
            // check reports 0 for both ids.
            pVid = 0;
            pPid = 0;

            if (DeviceDiscovery.GetDeviceInformation(interfaceName, out ushort vid, out ushort pid, out ushort ucum, out ushort col, out ushort iface, out ushort inum))
            {
                var vidOk = vid == 0x04F2;
                var pidOk = pid == 0x1830;

                var ucumOk = ucum == 0x41;
                var colOk = col == 0x41;

                // OK, let's take these
                if (vidOk && pidOk && ucumOk && colOk)
                {
                    // All four checks must pass; for example, vid 0x04F2 and pid 0x1830 with col
                    // 0x40 still falls through to return false.
                    pVid = vid;
                    pPid = pid;

                    return true;
                }
            }

            return false;
        }
    }
}
