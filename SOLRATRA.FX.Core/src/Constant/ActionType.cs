using System;

namespace SOLRATRA.FX.Core.Constant
{
    /// <summary>
    /// Single-bit flags, so MacroCapabilities can combine them.
    /// </summary>
    [Flags]
    public enum ActionType
    {
        Keystroke = 1 << 0,
        Macro = 1 << 1,
        Shorcut = 1 << 2,
        TextBlock = 1 << 3,
        Custom = 1 << 4,
        // Bits 5 to 7 are the mouse plug-ins' own action types (NorlaLia.Core.Device.Constant).
        POLL_MACRO = 1 << 8,
    }
}
