/*
 * Supplies one device's registration details by loading its metadata from a named embedded
 * resource once, in the constructor. Each property getter then reads straight from that loaded
 * metadata, except Id, which is fixed.
 */
using System;

namespace NorlaLia
{
    public class DeviceRegisterInfo : NorlaLia_Common.IDeviceRegisterInfo
    {
        private NorlaLia_Metadata.Classes.DeviceMetadata _deviceMetadata;

		///<Summary>DeviceInfoSupportedInterface</Summary>
        public int SupportedInterfaces
        {
            get { return _deviceMetadata.DeviceInfo.SupportedInterfaces; }
        }

		///<Summary>DeviceInfoType</Summary>
        public int DeviceType
        {
            get { return _deviceMetadata.DeviceInfo.DeviceType; }
        }
        
		///Summary>DeviceInfoVID_Instance</Summary>
        public string VID
        {
            get { return _deviceMetadata.DeviceInfo.VID; }
        }
        
		///Summary>DeviceInfoPID_Instance</Summary>
        public string PID
        {
            get { return _deviceMetadata.DeviceInfo.PID; }
        }
        
		///Summary>DeviceInfoModel_Instance</Summary>
        public string Model
        {
            get { return _deviceMetadata.DeviceInfo.Model; }
        }
        public string Description
        {
            get { return _deviceMetadata.DeviceInfo.Name; }
        }
        public Guid Id
        {
            // The Guid is parsed from the same literal on every read, so every instance reports
            // the same Id whatever metadata was loaded.
            get { return Guid.Parse("{EB6AFEC1-7095-4EBB-9239-29C01D555242}"); }
        }
    
        public int SupportedKeyboardLayout
        {
            get { return _deviceMetadata.DeviceInfo.SupportedKeyboardLayout; }
        }

        public object MeteData
        {
            // Hands out the whole loaded metadata object, typed as object, so callers must cast
            // it.
            get { return _deviceMetadata; }
        }

        public DeviceRegisterInfo()
        {
			_deviceMetadata = NorlaLia_Metadata.Helper.DeviceMetadataReader.ReadFromResource("0x1968_TullyRGB");
            // Throwing here means no instance exists whose getters would dereference null
            // metadata.
            if (_deviceMetadata == null)
            {
                throw new System.ApplicationException("Device metedata not found");
            }
        }
    }
}
