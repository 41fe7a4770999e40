using SOLRATRA.FX.Core.Constant;

namespace NorlaLia.Core.Device
{
    /// <summary>
    /// Constants the device classes compare with: action and macro event types, where the mouse
    /// actions that the host's ActionType lacks take bits above the host's own; connection modes
    /// and battery states.
    /// </summary>
    internal static class Constant
    {
        public const ActionType Keystrokes = ActionType.Keystroke;
        public const ActionType CommonMacro = ActionType.Macro;
        public const ActionType MediaKey = (ActionType)(1 << 5);
        public const ActionType AppLuanch = (ActionType)(1 << 6);
        public const ActionType SniperButtonActivator = (ActionType)(1 << 7);

        public const MacroEventType KeyboardMacroEvent = MacroEventType.Keyboard;
        public const MacroEventType TimerMacroEvent = MacroEventType.TimeSpan;

        /// <summary>
        /// The link a detector compares the host's connection mode with: wireless is the RF link.
        /// </summary>
        public enum DeviceConnectionMode
        {
            Wireless = SOLRATRA.FX.Core.Constant.DeviceConnectionMode.RF24,
        }

        /// <summary>
        /// The battery state sent with response:NotifyBatteryStateToast.
        /// </summary>
        public enum BatteryState
        {
            EndState = 0,
            RedSolid = 1,
            RedFlashing = 2,
        }
    }
}
