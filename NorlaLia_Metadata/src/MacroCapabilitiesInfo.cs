/*
 * Limits on macros: an integer of supported actions, two repetition flags and the allowed delay
 * range.
 */
namespace NorlaLia_Metadata.Classes
{
    public class MacroCapabilitiesInfo
    {
        public int SupportedActions                 { get; set; }
        public bool SupportsKeyPressRepetition      { get; set; }
        public bool SupportsWhileToggleRepetition   { get; set; }
        public MinMaxValuesInfo DelayRange          { get; set; }
    }
}
