/*
 * Loads one device's metadata from a named resource when constructed and exposes it through the
 * IDeviceRegisterInfo properties. Every property except Id reads from that stored metadata. Id is
 * a fixed GUID.
 */
using System;
using NorlaLia_Common;
using NorlaLia_Metadata.Classes;
using NorlaLia_Metadata.Helper;

namespace NorlaLia
{
    public class DeviceRegisterInfo : IDeviceRegisterInfo
    {
        /// <summary>
        /// Assigned only in the constructor and never null afterward.
        /// </summary>
        private DeviceMetadata _deviceMetadata;

        public int SupportedInterfaces
        {
            get { return _deviceMetadata.DeviceInfo.SupportedInterfaces; }
        }
        public int DeviceType
        {
            get { return _deviceMetadata.DeviceInfo.DeviceType; }
        }
        public string VID
        {
            get { return _deviceMetadata.DeviceInfo.VID; }
        }
        public string PID
        {
            get { return _deviceMetadata.DeviceInfo.PID; }
        }
        public string Model
        {
            get { return _deviceMetadata.DeviceInfo.Model; }
        }
        public string Description
        {
            // Description comes from the metadata's Name field.
            get { return _deviceMetadata.DeviceInfo.Name; }
        }
        public Guid Id
        {
            // Parses the same constant on each read, so every instance reports an equal Id.
            get { return new Guid("{26412901-D581-46D1-8F1A-72D9EE95A469}"); }
        }
        public int SupportedKeyboardLayout
        {
            get { return _deviceMetadata.DeviceInfo.SupportedKeyboardLayout; }
        }
        public object MeteData
        {
            // Hands out the whole metadata object as object, so callers must cast it.
            get { return _deviceMetadata; }
        }

        public DeviceRegisterInfo()
        {
            _deviceMetadata = DeviceMetadataReader.ReadFromResource("0x1666_Durotan");

            // A null result aborts construction, so no instance exists without metadata.
            if (_deviceMetadata == null)
            {
                throw new ApplicationException("Device metedata not found");
            }
        }
    }
}
