/*
 * Macro settings of a device: the number of modes, a color list, the assignable keys and the macro
 * capabilities.
 */
namespace NorlaLia_Metadata.Classes
{
    public class MacroInfo
    {
        public int NumberOfModes            { get; set; }
        public uint[] Colors                { get; set; }
        public KeyInfo[] Keys               { get; set; }
        public MacroCapabilitiesInfo MacroCapabilities  { get; set; }
    }
}
