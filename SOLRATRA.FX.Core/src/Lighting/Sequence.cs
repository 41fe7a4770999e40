/*
 * One animation track: when it plays, whether it loops, the LED IDs it covers and its list of
 * actions.
 */
using SOLRATRA.FX.Core.Constant;
using System.Collections.Generic;

namespace SOLRATRA.FX.Core.Lighting
{
    public sealed class Sequence
    {
        public PlayOnEvent PlayOnEvent { get; set; }
        public bool IsLooped { get; set;}
        public IList<int> LEDs { get; set; }
        public IList<LightingAction> Actions { get; set; }
    }
}
