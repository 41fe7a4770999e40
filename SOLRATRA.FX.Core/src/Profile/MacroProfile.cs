/*
 * Wraps the per-key action list stored in a profile.
 */
using SOLRATRA.FX.Core.Macro;
using System.Collections.Generic;

namespace SOLRATRA.FX.Core.Profile
{
    public sealed class MacroProfile
    {
        public IList<ActionPerKey> KeyActions { get; set; }
    }
}
