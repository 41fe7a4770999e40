/*
 * One lighting description: its main LED ID, the LEDs, groups and animations, and its lighting
 * capabilities.
 */
namespace NorlaLia_Metadata.Classes
{
    public class LigthingInfo
    {
        public int MainLedID { get; set; }
        public LedInfo[] Leds { get; set; }
        public GroupInfo[] Groups { get; set; }
        public AnimationInfo[] Animations { get; set; }
        public LightingCapabilitiesInfo LightingCapabilities { get; set; }
    }
}
