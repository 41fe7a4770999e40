/*
 * Immutable per-key capabilities: KeyConfigurationType flags, for example Macro | KeyReplacement =
 * 3, and whether a macro mode is attached.
 */
using SOLRATRA.FX.Core.Constant;

namespace SOLRATRA.FX.Core.Macro
{
    public sealed class KeyCapabilities
    {
        public KeyConfigurationType KeyType { get; }
        public bool IsMacroModeAttached { get; }

        public KeyCapabilities(KeyConfigurationType keyType, bool isMacroModeAttached)
        {
            KeyType = keyType;
            IsMacroModeAttached = isMacroModeAttached;
        }
    }
}
