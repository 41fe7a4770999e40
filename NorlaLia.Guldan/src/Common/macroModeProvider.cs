/*
 * Tracks the current macro mode of one device. It writes mode changes to the device while it is
 * connected and raises ModeChanged on each change.
 */
using SOLRATRA.FX.Core.Common;
using SOLRATRA.FX.Core.Constant;

namespace NorlaLia.Core.Common
{
    public class MacroModeProvider : IMacroModeProvider
    {
        public int MacroModesCount { get; }

        public int CurrentMode { get; private set; }

        public uint[] Colors { get; }

        public event OnModeChangedEvent ModeChanged;

        private DeviceManager _deviceManager;

        internal MacroModeProvider(DeviceManager deviceManager)
        {
            _deviceManager = deviceManager;
            _deviceManager.Connected += _deviceManager_Connected;
            var macroInfo = _deviceManager.MetaData?.MacroInfo;
            // Without macro info, MacroModesCount stays 0 and Colors null, so every SetMode
            // returns Failure.
            if (macroInfo == null)
            {
                return;
            }
            MacroModesCount = macroInfo.NumberOfModes;
            CurrentMode = 0;
            Colors = macroInfo.Colors;
        }

        private void _deviceManager_Connected(object sender)
        {
           // On each connection the device's own mode is read back and applied. SetMode writes it
           // back too if IsConnected is already true.
           SetMode(_deviceManager.MacroDevice.GetCurrentMacroMode());
        }
        public Result SetMode(int modeID)
        {
            // Asking for the mode already current returns Failure and raises no event.
            if (modeID < MacroModesCount && CurrentMode != modeID)
            {
                CurrentMode = modeID;
                // While disconnected, the mode is still recorded and ModeChanged still raised, but
                // the device is not written. Example: with three modes, SetMode(2) from mode 0
                // succeeds and SetMode(3) fails.
                if (_deviceManager.IsConnected)
                {
                    _deviceManager.MacroDevice.SetCurrentMacroMode(modeID);
                }
                ModeChanged?.Invoke(this, CurrentMode);
                return Result.Success;
            }
            return Result.Failure;
        }
    }
}
