/*
 * Immutable capability record for one predefined animation: its support scope and working mode,
 * which controls it accepts (brightness, tempo, duration, angle), how many colors it takes, its
 * allowed direction flags and its allowed durations. Every value is fixed by the constructor.
 * SupportedDurations keeps the caller's array, so later edits to that array show through.
 */
using SOLRATRA.FX.Core.Constant;

namespace SOLRATRA.FX.Core.Lighting
{
    public sealed class AnimationCapabilities
    {
        public SupportLevel SupportLevel { get; }
        public WorkingMode WorkingMode { get; }
        public bool SupportsBrightnessCtrl { get; }
        public bool SupportsTempoCtrl { get; }
        public bool SupportsDurationCtrl { get; }
        public int NumberOfColorSupported { get; }
        /// <summary>
        /// This is a flag set, so for example LeftToRight | RightToLeft allows both directions.
        /// </summary>
        public Direction SupportedDirections { get; }
        public bool SupportsAngleCtrl { get; }
        public int[] SupportedDurations { get; }

        public AnimationCapabilities(SupportLevel supportLevel, WorkingMode workingMode, bool supportsBrightnessCtrl,
            bool supportsTempoCtrl, bool supportsDurationCtrl, int numberOfColorSupported, Direction supportedDirections,
            bool supportsAngleCtrl, int[] supportedDurations)
        {
            SupportLevel = supportLevel;
            WorkingMode = workingMode;
            SupportsBrightnessCtrl = supportsBrightnessCtrl;
            SupportsTempoCtrl = supportsTempoCtrl;
            SupportsDurationCtrl = supportsDurationCtrl;
            NumberOfColorSupported = numberOfColorSupported;
            SupportedDirections = supportedDirections;
            SupportsAngleCtrl = supportsAngleCtrl;
            SupportedDurations = supportedDurations;
        }
    }
}
