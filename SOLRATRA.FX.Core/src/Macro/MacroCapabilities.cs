/*
 * Immutable macro capabilities: supported ActionType flags, for example Keystroke | Macro = 3,
 * plus the repetition limits held in RepetitionCapabilities.
 */
using SOLRATRA.FX.Core.Constant;

namespace SOLRATRA.FX.Core.Macro
{
    public sealed class MacroCapabilities
    {
        public ActionType SupportedActions { get; }
        public RepetitionCapabilities RepetitionCaps { get; }

        public MacroCapabilities(ActionType supportedActions, RepetitionCapabilities repetitionCaps)
        {
            SupportedActions = supportedActions;
            RepetitionCaps = repetitionCaps;
        }
    }
}
