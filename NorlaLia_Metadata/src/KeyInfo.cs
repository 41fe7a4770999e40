/*
 * One key of a macro-capable device, identified by scan code and name, with integer flags and a
 * configuration type.
 */
namespace NorlaLia_Metadata.Classes
{
    public class KeyInfo
    {
        public int ScanCode                   { get; set; }
        public string Name                    { get; set; }
        public int Flags                      { get; set; }
        public bool IsMacroModeAttached       { get; set; }
        public int KeyConfigurationType       { get; set; }
    }
}
