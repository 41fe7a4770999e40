using SOLRATRA.FX.Core.Constant;

namespace NorlaLia.Core.Device
{
    /// <summary>
    /// Constants the device classes compare with: action and macro event types, where the mouse
    /// actions that the host's ActionType lacks take bits above the host's own.
    /// </summary>
    internal static class Constant
    {
        public const ActionType Keystrokes = ActionType.Keystroke;
        public const ActionType CommonMacro = ActionType.Macro;
        public const ActionType MediaKey = (ActionType)(1 << 5);
        public const ActionType AppLuanch = (ActionType)(1 << 6);
        public const ActionType SniperButtonActivator = (ActionType)(1 << 7);

        public const MacroEventType KeyboardMacroEvent = MacroEventType.Keyboard;
        public const int TimerMacroEvent = (int)MacroEventType.TimeSpan;
    }
}
