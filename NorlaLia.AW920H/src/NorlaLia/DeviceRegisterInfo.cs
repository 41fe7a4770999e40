/*
 * Loads one device's metadata through DeviceMetadataReader when constructed and exposes it as
 * IDeviceRegisterInfo. Most getters forward a field of the loaded DeviceInfo, so each read
 * reflects that single metadata object.
 */
using System;
using NorlaLia_Common;
using NorlaLia_Metadata.Helper;
using NorlaLia_Metadata.Classes;

namespace NorlaLia
{
    public class DeviceRegisterInfo : IDeviceRegisterInfo
    {
        private DeviceMetadata _deviceMetadata;

        public int SupportedInterfaces
        {
            get
            {
                return _deviceMetadata.DeviceInfo.SupportedInterfaces;
            }
        }
        public int DeviceType
        {
            get
            {
                return _deviceMetadata.DeviceInfo.DeviceType;
            }
        }
        public string VID
        {
            get
            {
                return _deviceMetadata.DeviceInfo.VID;
            }
        }
        public string PID
        {
            get
            {
                return _deviceMetadata.DeviceInfo.PID;
            }
        }
        public string Model
        {
            get
            {
                return _deviceMetadata.DeviceInfo.Model;
            }
        }
        /// <summary>
        /// Description is taken from DeviceInfo.Name.
        /// </summary>
        public string Description
        {
            get
            {
                return _deviceMetadata.DeviceInfo.Name;
            }
        }
        /// <summary>
        /// Id is a fixed GUID, not read from metadata, and it matches the registry subkey the
        /// battery readers use.
        /// </summary>
        public Guid Id
        {
            get
            {
                return new Guid("{4097D8DD-04FD-48D1-A52A-1CEA06DB0069}");
            }
        }
        public int SupportedKeyboardLayout
        {
            get
            {
                return _deviceMetadata.DeviceInfo.SupportedKeyboardLayout;
            }
        }
        /// <summary>
        /// Hands out the whole metadata object typed as object, so callers must cast it back to
        /// DeviceMetadata.
        /// </summary>
        public object MeteData
        {
            get
            {
                return _deviceMetadata;
            }
        }

        public DeviceRegisterInfo()
        {
            _deviceMetadata = DeviceMetadataReader.ReadFromResource("0xA515_AW920HDongle");
            // A null result throws here, so no getter ever runs with a null _deviceMetadata.
            if (_deviceMetadata == null)
            {
                throw new ApplicationException("Device metedata not found");
            }
        }

    }
}
