/*
 * Builds the macro capability and key lists from the device's metadata, and sends key actions to
 * the macro device only while the device is connected. The repetition flags are combined with the
 * SettingsDevice capability flags. Each query returns Failure, with a null out value, when
 * metadata is missing or any step throws. MacroManager2 adds custom actions, taken from
 * SettingsDevice.
 */
using SOLRATRA.FX.Core;
using SOLRATRA.FX.Core.Common;
using SOLRATRA.FX.Core.Constant;
using SOLRATRA.FX.Core.Macro;
using SOLRATRA.FX.Core.Profile;
using NorlaLia.Core.Common;
using System;
using System.Collections.Generic;

namespace NorlaLia.Core.Macro
{
    class MacroManager : IMacroManager
    {
        protected DeviceManager _deviceManager;

        public MacroManager(DeviceManager deviceManager)
        {
            _deviceManager = deviceManager;
        }

        #region IMacroManager Members

        public Result GetMacroCapabilites(out MacroCapabilities macroCapabilites)
        {
            macroCapabilites = null;

            if (_deviceManager.MetaData == null)
            {
                return Result.Failure;
            }

            try
            {
                // The earlier null check covers MetaData itself; the null-conditional chain also
                // covers missing MacroInfo or MacroCapabilities.
                var macroCaps = _deviceManager.MetaData?.MacroInfo?.MacroCapabilities;

                if (macroCaps == null)
                {
                    return Result.Failure;
                }

                MinMaxValues delayMinMaxValues = new MinMaxValues(macroCaps.DelayRange.Min,
                                            macroCaps.DelayRange.Max,
                                            macroCaps.DelayRange.Step);
                
                // Key-press and while-toggle repetition are reported only when both the metadata
                // and SettingsDevice.IsRepetitionSupported allow them.
                RepetitionCapabilities repetitionCapabilities =
                    new RepetitionCapabilities((_deviceManager.SettingsDevice.IsRepetitionSupported ? macroCaps.SupportsKeyPressRepetition : false), (_deviceManager.SettingsDevice.IsRepetitionSupported ? macroCaps.SupportsWhileToggleRepetition : false), delayMinMaxValues);

                macroCapabilites = new MacroCapabilities((ActionType)macroCaps.SupportedActions, repetitionCapabilities);
                macroCapabilites.RepetitionCaps.RepeatXNumberOfTimes = _deviceManager.SettingsDevice.IsRepeatXNumberOfTimesSupported;
            }
            catch
            {
                macroCapabilites = null;
                return Result.Failure;
            }

            return Result.Success;
        }

        public Result GetKeys(out IList<Key> keys)
        {
            keys = null;
            
            if (_deviceManager.MetaData == null)
            {
                return Result.Failure;
            }

            try
            {
                var mkeys = _deviceManager.MetaData?.MacroInfo?.Keys;
                if (mkeys == null)
                {
                    return Result.Failure;
                }

                keys = new List<Key>();
                
                foreach (var key in mkeys)
                {
                    // One Key is made per metadata key, in the same order; the configuration type
                    // is cast directly from the metadata value.
                    keys.Add(new Key(key.ScanCode, key.Name, key.Flags, new KeyCapabilities((KeyConfigurationType)key.KeyConfigurationType, key.IsMacroModeAttached)));
                }
            }
            catch
            {
                keys = null;
                return Result.Failure;
            }

            return Result.Success;
        }

        public Result SetKeyActions(IList<ActionPerKey> actionsPerKey, Boolean isTemporal)
        {
            if (_deviceManager.IsConnected)
            {
                // Passes the temporal flag through with a fixed 1 as the third argument.
                return _deviceManager.MacroDevice.SetKeyActions(actionsPerKey, isTemporal, 1);
            }
            return Result.Failure;
        }

        #endregion IMacroManager Members
    }

    class MacroManager2 : MacroManager, IMacroManager2
    {
        public MacroManager2(DeviceManager deviceManager) : base(deviceManager)
        {
        }

        public IList<CustomAction> GetCustomActions()
        {
            return _deviceManager.SettingsDevice.GetCustomActions();
        }
    }
}
