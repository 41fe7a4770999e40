/*
 * Holds both a custom animation slot and a predefined animation slot. Nothing requires that
 * exactly one is set.
 */
using SOLRATRA.FX.Core.Lighting;

namespace SOLRATRA.FX.Core.Profile
{
    public sealed class LightingProfile
    {
        public Animation Animation { get; set; }
        public PredefinedAnimation PredefinedAnimation { get; set; }
    }
}
