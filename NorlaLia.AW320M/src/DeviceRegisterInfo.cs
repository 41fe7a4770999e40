/*
 * Supplies the registration data the host reads for this device, taking every value except Id from
 * DeviceMetadata that the constructor loads once from a named resource. Each property reads
 * _deviceMetadata.DeviceInfo at call time, Description maps to the metadata's Name, and MeteData
 * exposes the whole metadata object.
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

        public string Description
        {
            get
            {
                return _deviceMetadata.DeviceInfo.Name;
            }
        }

        /// <summary>
        /// Id does not come from metadata; each read parses the same constant, so every returned
        /// Guid compares equal.
        /// </summary>
        public Guid Id
        {
            get
            {
                return new Guid("{DF96D966-EA34-4567-81C4-357609112EFE}");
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
        /// Returns the DeviceMetadata instance typed as object, so callers must cast it back to use
        /// it.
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
            // If the reader returns null the constructor throws, so no instance exists without
            // metadata and the getters dereference _deviceMetadata without checks.
            _deviceMetadata = DeviceMetadataReader.ReadFromResource("0x302A_AW320M");
            if (_deviceMetadata == null)
                throw new ApplicationException("Device metedata not found");
        }
    }
}
