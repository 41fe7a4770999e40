/*
 * Loads device metadata from a named resource when constructed and throws ApplicationException if
 * the reader returns null. The registration properties then read straight from the metadata's
 * DeviceInfo, alongside a fixed Id.
 */
using NorlaLia_Common;
using NorlaLia_Metadata.Classes;
using NorlaLia_Metadata.Helper;
using System;


namespace NorlaLia
{
    public class DeviceRegisterInfo : IDeviceRegisterInfo
    {
        private DeviceMetadata _deviceMetadata;
        public int SupportedInterfaces => _deviceMetadata.DeviceInfo.SupportedInterfaces;
        public int DeviceType => _deviceMetadata.DeviceInfo.DeviceType;
        public string VID => _deviceMetadata.DeviceInfo.VID;
        public string PID => _deviceMetadata.DeviceInfo.PID;
        public string Model => _deviceMetadata.DeviceInfo.Model;
        public string Description => _deviceMetadata.DeviceInfo.Name;
        /// <summary>
        /// A constant Guid, so every instance reports the same Id whatever metadata is loaded.
        /// </summary>
        public Guid Id => Guid.Parse("{2DDD0AA9-AE30-4D63-AEF4-9E3253BD4D49}");

        public int SupportedKeyboardLayout => _deviceMetadata.DeviceInfo.SupportedKeyboardLayout;

        public object MeteData
        {
            get { return _deviceMetadata; }
        }

        public DeviceRegisterInfo()
        {
            _deviceMetadata = DeviceMetadataReader.ReadFromResource("0x00A5_Guldan");
            if (_deviceMetadata == null)
            {
                throw new ApplicationException("Device metedata not found");
            }

        }
    }
}
