/*
 * Identity and feature summary of one device: VID and PID kept as strings, model and name, plus
 * integer codes for device type, interfaces, keyboard layout and audio capability.
 */
namespace NorlaLia_Metadata.Classes
{
    public class DeviceInfo
    {
        public string VID                       { get; set; }
        public string PID                       { get; set; }
        public string Model                     { get; set; }
        public string Name                      { get; set; }
        public int DeviceType                   { get; set; }
        public int SupportedInterfaces          { get; set; }
        public int SupportedKeyboardLayout      { get; set; }
        /// <summary>
        /// Read as-is from the metadata JSON; nothing in this assembly acts on it.
        /// </summary>
        public bool ConvertPredefinedAnimation  { get; set; }
        public int AudioDeviceCapability        { get; set; }
    }
}
