/*
 * Plain data holder that Newtonsoft.Json fills from a lighting section's capabilities object; any
 * property whose key is absent keeps its default.
 */
using System.Collections.Generic;

namespace NorlaLia_Metadata.Classes
{
    /// <summary>
    /// Limits for lighting settings; Tempo and Duration map display names to values.
    /// </summary>
    public class LightingCapabilitiesInfo
    {
        public int SupportedEffects { get; set; }
        /// <summary>
        /// Being an array rather than a dictionary, it keeps the JSON order and allows repeated
        /// names; each element is read from an object with Key and Value.
        /// </summary>
        public KeyValuePair<string, int>[] Tempo { get; set; }
        public KeyValuePair<string, int>[] Duration { get; set; }
        public int BrightnessControlLevel { get; set; }
        public MinMaxValuesInfo Brightness { get; set; }
        public int Directions { get; set; }
        public MinMaxValuesInfo Angle { get; set; }
        public bool OnKeyPressSupported { get; set; }
        public bool CanChangeBootupAnimation { get; set; }
        public int CustomAnimationsSupport { get; set; }
        public bool IsOverlappingSupported { get; set; }
    }
}
