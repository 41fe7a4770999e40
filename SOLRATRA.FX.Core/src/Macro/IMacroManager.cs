/*
 * Macro contract: read capabilities and keys through out parameters, and set per-key actions with
 * a temporal flag.
 */
using SOLRATRA.FX.Core.Constant;
using System.Collections.Generic;

namespace SOLRATRA.FX.Core.Macro
{
    public interface IMacroManager
    {
        Result GetMacroCapabilites(out MacroCapabilities macroCapabilites);
        Result GetKeys(out IList<Key> keys);
        Result SetKeyActions(IList<ActionPerKey> actionsPerKey, bool isTemporal);
    }    
}
