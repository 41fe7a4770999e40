using System;
using System.Collections.Generic;
using NorlaLia.Core.Common;
using SOLRATRA.FX.Core.Macro;

namespace NorlaLia.Core.Device
{
    /// <summary>
    /// The mouse's settings part: the messages the host sends through DeviceManager and the
    /// macro capabilities MacroManager asks for.
    /// </summary>
    class SettingsDevice
    {
        private DeviceManager _deviceManager;

        internal bool IsRepetitionSupported
        {
            get { return true; }
        }

        internal bool IsRepeatXNumberOfTimesSupported
        {
            get { return false; }
        }

        public SettingsDevice(DeviceManager deviceManager)
        {
            _deviceManager = deviceManager;
        }

        public void Start()
        {
        }

        public void Stop()
        {
        }

        /// <summary>
        /// The mouse has no setting keys of its own, so settings are accepted and left alone.
        /// </summary>
        public void UpdateSettings(IDictionary<string, string> settings)
        {
        }

        public void ProcessMessage(string message)
        {
            if (message == "cmd:IsWireless")
            {
                _deviceManager.FireSendMessage("response:IsWireless:" + (_deviceManager.DeviceConnectionDetector.IsWireless ? "true" : "false"));
            }
#if BATTERY_DETECTOR
            else if (message == "cmd:GetBatteryLevelStatus")
            {
                // Only a plug-in whose detector polls the battery defines BATTERY_DETECTOR.
                _deviceManager.DeviceConnectionDetector.GetBatteryLevel(true);
            }
#endif
            else if (message == "cmd:ResetDevice")
            {
                MouseDevice.ResetDefaults(_deviceManager);
                _deviceManager.FireSendMessage("response:ResetDevice:NoRestartRequired");
            }
        }

        internal IList<CustomAction> GetCustomActions()
        {
            return null;
        }
    }
}
