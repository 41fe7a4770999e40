/*
 * Capabilities of one animation. Flags show whether brightness, tempo, duration and angle can be
 * controlled. The rest are integer codes and values for support level, working mode, allowed
 * durations, color count and directions.
 */
namespace NorlaLia_Metadata.Classes
{
    public class AnimationCapabilitiesInfo
    {
        public int SupportLevel             { get; set; }
        public int WorkingMode              { get; set; }
        public bool SupportsBrightnessCtrl  { get; set; }
        public bool SupportsTempoCtrl       { get; set; }
        public bool SupportsDurationCtrl    { get; set; }
        public int[] SupportedDurations     { get; set; }
        public int NumberOfColorSupported   { get; set; }
        public int SupportedDirections      { get; set; }
        public bool SupportsAngleCtrl       { get; set; }
    }
}
