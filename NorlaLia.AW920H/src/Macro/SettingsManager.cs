/*
 * Sends settings to SettingsDevice while the device is connected and remembers the last non-empty
 * set. The remembered set is applied again on each Connected event, so a reconnect restores it.
 */
using SOLRATRA.FX.Core.Common;
using SOLRATRA.FX.Core.Settings;
using NorlaLia.Core.Common;
using System;
using System.Collections.Generic;

namespace NorlaLia.Core.Macro
{
    class SettingsManager : ISettingsManager
    {
        DeviceManager _deviceManager;
        IDictionary<String, String> _lastAppliedsettings;

        public SettingsManager(DeviceManager deviceManager)
        {
            _deviceManager = deviceManager;
            _deviceManager.Connected += _deviceManager_Connected;
        }

        private void _deviceManager_Connected(Object sender)
        {
            // Nothing is re-applied until a non-empty set has been applied at least once while
            // connected.
            if (_lastAppliedsettings != null)
            {
                ApplySettings(_lastAppliedsettings);
            }
        }

        #region ISettingsManager Members

        public void ApplySettings(IDictionary<String, String> settings)
        {
            if (_deviceManager.IsConnected)
            {
                try
                {
                    // Null or empty input leaves the remembered set unchanged. Settings sent while
                    // disconnected are neither applied nor remembered.
                    if (settings != null && settings.Count > 0)
                    {
                        // Stored before the device call, so a set whose update throws is still
                        // re-applied on the next connect; the exception itself is swallowed.
                        _lastAppliedsettings = settings;
                        _deviceManager.SettingsDevice.UpdateSettings(settings);
                    }
                }
                catch (Exception)
                {
                }
            }
        }
        
        public void RestoreDefaults()
        {
        }

        #endregion
    }
}
