/*
 * Maps one key ID to its list of per-mode actions.
 */
using System.Collections.Generic;

namespace SOLRATRA.FX.Core.Macro
{
    public sealed class ActionPerKey
    {
        public int KeyID { get; set; }
        public IList<ActionPerMode> ActionPerMode { get; set; }
    }
}
