/*
 * Macro-mode contract: mode count, current mode, per-mode colors, an int-carrying change event,
 * and SetMode.
 */
using SOLRATRA.FX.Core.Constant;

namespace SOLRATRA.FX.Core.Common
{
    public interface IMacroModeProvider
    {
        int MacroModesCount { get; }
        int CurrentMode { get; }
        uint[] Colors { get; }
        event OnModeChangedEvent ModeChanged;

        Result SetMode(int modeID);
    }
}
