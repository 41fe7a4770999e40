using System;
using NorlaLia_Common;
using NorlaLia_Metadata;
using NorlaLia_Metadata.Helper;
using NorlaLia_Metadata.Classes;


namespace NorlaLia
{
	public class DeviceRegisterInfo : IDeviceRegisterInfo
	{
		DeviceMetadata _deviceMetadata;
		/// <summary>
		/// All properties read the same metadata loaded once in the constructor.
		/// </summary>
		public int SupportedInterfaces => _deviceMetadata.DeviceInfo.SupportedInterfaces;
		public int DeviceType => _deviceMetadata.DeviceInfo.DeviceType;
		public string VID => _deviceMetadata.DeviceInfo.VID;
		public string PID => _deviceMetadata.DeviceInfo.PID;
		public string Model => _deviceMetadata.DeviceInfo.Model;
		public string Description => _deviceMetadata.DeviceInfo.Name;
		/// <summary>
		/// Parsed again on every read, so each call returns the same value; the string must stay a
		/// valid GUID literal or every access throws.
		/// </summary>
		public Guid Id => Guid.Parse("{236A9DD7-8950-41BA-A59C-8E500D8923D5}");
		public int SupportedKeyboardLayout => _deviceMetadata.DeviceInfo.SupportedKeyboardLayout;
		public object MeteData => _deviceMetadata;

		public DeviceRegisterInfo()
		{
			// This one actually requires the device master ID because the file has been constructed with the master ID in mind. Remember to update this if copying to another device master directory.
			_deviceMetadata = DeviceMetadataReader.ReadFromResource("0x1831_Tully");
			// The reader's null result means no metadata for that name; every property
			// dereferences it, so construction fails here instead.
			if (_deviceMetadata == null) {
				// Handle the case where metadata is not found
				throw new System.ApplicationException("Device metedata not found");
			}
		}
	}
}
