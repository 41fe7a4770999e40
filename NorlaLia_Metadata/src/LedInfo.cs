/*
 * One LED of a lighting description, with its ID, description, and flags for switching off, power
 * status and macro mode.
 */
namespace NorlaLia_Metadata.Classes
{
    public class LedInfo
    {
        public int ID                     { get; set; }
        public string Description         { get; set; }
        public bool CanBeTurnedOff        { get; set; }
        public bool IsPowerStatusLED      { get; set; }
        public bool IsMacroModeAttached   { get; set; }
        public int PseudoDeviceIndex      { get; set; }
    }
}
