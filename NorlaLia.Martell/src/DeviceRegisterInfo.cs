/*
 * Exposes a device's registration details by loading one metadata record from a resource when the
 * object is built, then forwarding most properties to that record's DeviceInfo section. The
 * constructor throws if nothing is loaded, so every getter can read the field without a null
 * check.
 */
using System;
using NorlaLia_Common;
using NorlaLia_Metadata.Helper;

namespace NorlaLia
{

    public class DeviceRegisterInfo : NorlaLia_Common.IDeviceRegisterInfo
    {
        #region Property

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
                // Description is filled from the metadata's Name field.
                return _deviceMetadata.DeviceInfo.Name;
            }
        }

        public Guid Id
        {
            get
            {
                // The Guid is parsed from a fixed literal on each read, so every instance reports
                // the same Id whatever metadata was loaded.
                return Guid.Parse("{1BA3A74A-44CA-44E8-929C-9A815A2B379B}");
            }
        }

        public int SupportedKeyboardLayout
        {
            get
            {
                return _deviceMetadata.DeviceInfo.SupportedKeyboardLayout;
            }
        }

        public object MeteData
        {
            get
            {
                // Hands out the whole metadata object typed as object, so callers must cast it to
                // reach its members.
                return _deviceMetadata;
            }
        }


        #endregion

        #region private Field

        private NorlaLia_Metadata.Classes.DeviceMetadata _deviceMetadata;

        #endregion

        #region Constructor
        public DeviceRegisterInfo()
        {
            // The resource key is fixed, so every instance loads the same record.
            _deviceMetadata = DeviceMetadataReader.ReadFromResource("0x1830_Martell");
            if(_deviceMetadata == null)
            {
                throw new ApplicationException("Device metedata not found");
            }
        }
        #endregion
    }
}
