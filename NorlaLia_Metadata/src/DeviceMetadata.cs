/*
 * Root object deserialized from a DeviceMetadata.json resource: device identity, three lighting
 * descriptions (any may be null) and macro information.
 */
namespace NorlaLia_Metadata.Classes
{
    public class DeviceMetadata
    {
        public DeviceInfo DeviceInfo            { get; set; }
        public LigthingInfo     LigthingInfo    { get; set; }
        public LigthingInfo     LigthingInfo2   { get; set; }
        public LigthingInfo     LigthingInfo3   { get; set; }
        public MacroInfo        MacroInfo       { get; set; }
    }
}
