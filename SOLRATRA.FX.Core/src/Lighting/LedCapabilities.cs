/*
 * Per-LED capability flags. Three are fixed at construction, while IsMainLED is settable and
 * starts false because the constructor never sets it.
 */
namespace SOLRATRA.FX.Core.Lighting
{
    public sealed class LedCapabilities
    {
        public bool CanBeTurnedOff { get; }
        public bool IsMacroModeAttached { get; }
        public bool IsPowerStatusLED { get; }
        public bool IsMainLED { get; set; }

        public LedCapabilities(bool canBeTurnedOff, bool isMacroModeAttached, bool isPowerStatusLED)
        {
            CanBeTurnedOff = canBeTurnedOff;
            IsMacroModeAttached = isMacroModeAttached;
            IsPowerStatusLED = isPowerStatusLED;
        }
    }
}
