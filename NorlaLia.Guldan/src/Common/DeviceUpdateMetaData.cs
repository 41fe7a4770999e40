/*
 * Holds the update metadata for one device: firmware and wireless-device versions, base address,
 * file names, vendor and product IDs as strings, and a note. Both version setters normalise their
 * input.
 */
using System;

namespace NorlaLia.Core.Common
{
    public class DeviceUpdateMetaData
    {
        private String _version;
        private String _wirelessDeviceVersion;

        public String Version
        {
            get
            {
                return _version;
            }
            set
            {
                // Pads to at least four characters with leading zeros, so "12" is stored as "0012"
                // and "12345" stays as it is. A null value throws.
                _version = value.PadLeft(4, '0');
            }
        }

        public String WirelessDeviceVersion
        {
            get
            {
                return _wirelessDeviceVersion;
            }
            set
            {
                _wirelessDeviceVersion = value.PadLeft(4, '0');
            }
        }
        public String BaseURL { get; set; }
        public String File { get; set; }
        public String WirelessDeviceFile { get; set; }
        public String VID { get; set; }
        public String PID { get; set; }
        public String Note { get; set; }
    }
}
