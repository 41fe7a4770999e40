/*
 * Per-key configuration flags read from KeyCapabilities.KeyType. Macro | KeyReplacement is 3.
 */
using System;

namespace SOLRATRA.FX.Core.Constant
{
    [Flags]
    public enum KeyConfigurationType
    {
        Macro = 1 << 0,
        KeyReplacement = 1 << 1,
        MacroModeController = 1 << 2,
        MacroRestrictedInSystemTheme = 1 << 3
    }
}
