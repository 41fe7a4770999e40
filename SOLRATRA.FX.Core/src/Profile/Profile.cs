/*
 * Profile record with a fixed ID and a settable name, image bytes, lighting and macro parts, and
 * macro mode colors. The constructor assigns every member and stores arrays and objects as passed
 * rather than copying them.
 */
namespace SOLRATRA.FX.Core.Profile
{
    public sealed class Profile
    {
        public int ID { get; }
        public string Name { get; set; }
        public byte[] Image { get; set; }
        public LightingProfile LightingProfile { get; set; }
        public MacroProfile MacroProfile { get; set; }
        public uint[] MacroModesColors { get; set; }

        public Profile(int id, string name, byte[] image, LightingProfile lightingProfile, MacroProfile macroProfile, uint[] macroModesColors)
        {
            ID = id;
            Name = name;
            LightingProfile = lightingProfile;
            MacroProfile = macroProfile;
            Image = image;
            MacroModesColors = macroModesColors;
        }
    }
}
