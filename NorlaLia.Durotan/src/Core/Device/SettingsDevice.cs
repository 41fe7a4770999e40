/*
 * Holds the settings, macro-key handling and firmware-update flow for one keyboard that a
 * DeviceManager owns. Settings arrive as name/value strings through UpdateSettings, or as commands
 * through ProcessMessage. They are stored in a shared dictionary and handed to the device
 * manager's synchronized queue, whose processor callback turns them into status, sleep-mode and
 * key-remap writes. Start must run first: it reads the firmware revision, loads the defaults,
 * attaches a macro processor to the HID handle, sets the device to the first profile and starts
 * the metadata downloader. The macro engine then calls the HID key callback on each report, and
 * firmware updates move from metadata check to download, extraction and the static updater, each
 * step reported as a "response:" message.
 */
namespace NorlaLia.Core.Device
{
    using SOLRATRA.FX.Core.Constant;
    using SOLRATRA.FX.Core.Macro;
    using SOLRATRA.Macro.Engine.Classes;
    using NorlaLia.Core.Common;
    using NorlaLia_Common;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using Newtonsoft.Json;
    using System.Globalization;
    using System.IO;
    using System.IO.Compression;
    using System.Text;
    using System.Threading;

    internal class SettingsDevice
    {
        /// <summary>
        /// Owning manager; every device read or write, configuration change and outgoing message
        /// goes through it.
        /// </summary>
        private readonly DeviceManager _deviceManager;
        /// <summary>
        /// Named settings whose values are bool or int, as the defaults fix them; the processor
        /// casts them back, so a value must keep its type. It is null until UpdateSettings(null)
        /// loads the defaults.
        /// </summary>
        private Dictionary<string, object> _settings;
        private MacroProcessor _macroProcessor;
        /// <summary>
        /// HID handle found in Start; UIntPtr.Zero means no macro processor is attached, which Stop
        /// checks before removing one.
        /// </summary>
        private UIntPtr _deviceHandle;
        /// <summary>
        /// Last key reported by the HID callback; a following Break report acts on whichever key
        /// this holds.
        /// </summary>
        private KeyboardDevice.KeyCode _lastKeyCode;
        private DeviceMetaDataDownloader _deviceMetaDataDownloader;
        /// <summary>
        /// Metadata from the last successful update check; UpdateFirmware does nothing until this
        /// is set.
        /// </summary>
        private DeviceUpdateMetaData _deviceUpdateMetaData;
        /// <summary>
        /// Profile the device is believed to be on; read and written under lock(this).
        /// </summary>
        private KeyboardDevice.ProfileId _currentProfileId;
        private bool _is13Zones;
        private bool _isStandardKeyGrouping = true;
        /// <summary>
        /// Set when the Alien key changed game mode while ToggleGameMode was on; while true, the
        /// processor keeps _isGameModeEnabled instead of reloading it from the GameMode setting.
        /// </summary>
        private bool _isGameModeEnabledbyAlienHead;
        private bool _isGameModeEnabled;
        private KeyboardType _keyboardType;
        /// <summary>
        /// Hexadecimal revision taken from the REV_ field of the hardware ids; until parsed it
        /// reads as 0, so every firmware feature check returns false.
        /// </summary>
        private string _currentFirmwareVersion = "0000";
        /// <summary>
        /// Enqueue delegate returned by RegisterCallBack; each dictionary passed to it is checked
        /// by the duplicate finder and later handled by settingsEntryProcessorCallBack.
        /// </summary>
        private Action<Dictionary<string, object>> _settingsQueuer;

        /// <summary>
        /// Maps the grouping and zone flags to a configuration number: 13 zones gives 3 whatever
        /// the grouping; otherwise standard gives 1 and non-standard gives 2. Only a real change of
        /// that number sends the message and event, so toggling grouping while 13 zones is on
        /// leaves the configuration at 3 and sends nothing.
        /// </summary>
        public bool IsStandardKeyGrouping
        {
            get
            {
                return _isStandardKeyGrouping;
            }

            private set
            {
                if (_isStandardKeyGrouping != value)
                {
                    // Captured before the field changes so the comparison below can detect whether
                    // the configuration number moved.
                    int oldConfiguration = _deviceManager.CurrentConfiguration;

                    _isStandardKeyGrouping = value;

                    if (_is13Zones == false)
                    {
                        if (_isStandardKeyGrouping == true)
                        {
                            _deviceManager.CurrentConfiguration = 1;
                        }
                        else
                        {
                            _deviceManager.CurrentConfiguration = 2;
                        }
                    }
                    else
                    {
                        _deviceManager.CurrentConfiguration = 3;
                    }

                    if (oldConfiguration != _deviceManager.CurrentConfiguration)
                    {
                        _deviceManager.FireSendMessage("response:ConfigurationChanged:" + _deviceManager.CurrentConfiguration);
                        _deviceManager.FireConfigurationChanged(ConfigElement.Configuration);
                        // Blocks the caller for 100 ms after both notifications.
                        Thread.Sleep(100);
                    }
                }
            }
        }

        public bool Is13Zones
        {
            get
            {
                return _is13Zones;
            }

            private set
            {
                // Same mapping as IsStandardKeyGrouping: turning 13 zones off falls back to 1 or 2
                // depending on the grouping flag.
                if (_is13Zones != value)
                {
                    _is13Zones = value;

                    int oldConfiguration = _deviceManager.CurrentConfiguration;

                    if (_is13Zones == true)
                    {
                        _deviceManager.CurrentConfiguration = 3;
                    }
                    else if (_isStandardKeyGrouping == true)
                    {
                        _deviceManager.CurrentConfiguration = 1;
                    }
                    else
                    {
                        _deviceManager.CurrentConfiguration = 2;
                    }

                    if (oldConfiguration != _deviceManager.CurrentConfiguration)
                    {
                        _deviceManager.FireSendMessage("response:ConfigurationChanged:" + _deviceManager.CurrentConfiguration);
                        _deviceManager.FireConfigurationChanged(ConfigElement.Configuration);
                        Thread.Sleep(100);
                    }
                }
            }
        }

        /// <summary>
        /// Flipped by the Alien key. The new state is pushed as a GameMode setting only when
        /// ToggleGameMode is true; otherwise only the field changes and nothing reaches the device.
        /// </summary>
        public bool IsGameModeEnabled
        {
            get
            {
                return _isGameModeEnabled;
            }

            private set
            {
                if (_isGameModeEnabled != value)
                {
                    _isGameModeEnabled = value;

                    object toggleGameModeValue = false;
                    _settings.TryGetValue("ToggleGameMode", out toggleGameModeValue);

                    if ((bool)toggleGameModeValue)
                    {
                        // Recording the Alien-key state makes the processor keep it rather than
                        // overwrite it from _settings; turning game mode off clears the flag
                        // again.
                        _isGameModeEnabledbyAlienHead = _isGameModeEnabled;

                        Dictionary<string, string> settings = new Dictionary<string, string>();
                        settings.Add("GameMode", value.ToString());
                        // Goes through the normal setting path, so the GameMode key group is
                        // queued and the lock-key remaps are rewritten.
                        UpdateSettings(settings);
                    }
                }
            }
        }

        internal string CurrentFirmwareVersion
        {
            get
            {
                return _currentFirmwareVersion;
            }
        }

        internal KeyboardType KeyboardType
        {
            get
            {
                return _keyboardType;
            }
        }

        internal KeyboardDevice.ProfileId CurrentProfileId
        {
            get
            {
                // Shares the lock with SetProfileId and the profile-switch handling that write
                // this field.
                lock (this)
                {
                    return _currentProfileId;
                }
            }
        }

        /// <summary>
        /// Parses the revision as hex, and a failed parse leaves 0. Durotan needs at least 0x45 and
        /// Uranium at least 0x1018; for example "0046" parses to 70, which passes the Durotan
        /// check. Any other keyboard type returns false.
        /// </summary>
        internal bool IsRepetitionSupported
        {
            get
            {
                ushort fwVersion;
                ushort.TryParse(_currentFirmwareVersion, NumberStyles.AllowHexSpecifier, null, out fwVersion);

                if (_keyboardType == KeyboardType.Durotan)
                {
                    if (fwVersion >= 0x45)
                    {
                        return true;
                    }
                }
                else if (_keyboardType == KeyboardType.Uranium)
                {
                    if (fwVersion >= 0x1018)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Uses exactly the same firmware rule as IsRepetitionSupported.
        /// </summary>
        internal bool IsRepeatXNumberOfTimesSupported
        {
            get
            {
                return IsRepetitionSupported;
            }
        }

        /// <summary>
        /// Only Durotan boards qualify, using the same 0x45 threshold; Uranium returns false at any
        /// revision.
        /// </summary>
        internal bool IsMacroSaveStatusSupported
        {
            get
            {
                ushort fwVersion;
                ushort.TryParse(_currentFirmwareVersion, NumberStyles.AllowHexSpecifier, null, out fwVersion);

                if ((_keyboardType == KeyboardType.Durotan) && (fwVersion >= 0x45))
                    return true;
                else
                    return false;
            }
        }

        /// <summary>
        /// Picks the keyboard type from the PID string, and an unmatched PID keeps the enum's
        /// default. It then registers the queue callbacks and subscribes to the updater's events.
        /// Those events are static and shared by all devices, so the handlers filter by interface
        /// name.
        /// </summary>
        public SettingsDevice(DeviceManager deviceManager)
        {
            _deviceManager = deviceManager;

            if (_deviceManager.PID == "0x1665")
            {
                _keyboardType = KeyboardType.Uranium;
            }

            if (_deviceManager.PID == "0x1666")
            {
                _keyboardType = KeyboardType.Durotan;
            }

            if (_deviceManager.PID == "0x1752")
            {
                _keyboardType = KeyboardType.Uranium;
            }

            if (_deviceManager.PID == "0x1830")
            {
                _keyboardType = KeyboardType.Pulsar;
            }

            if (_deviceManager.PID == "0x1968")
            {
                _keyboardType = KeyboardType.Vitron;
            }

            // The returned delegate is the only way settings reach settingsEntryProcessorCallBack.
            _settingsQueuer = _deviceManager.SynchronizedQueue.RegisterCallBack<Dictionary<string, object>>(settingsDuplicateEntryFinderCallBack, settingsEntryProcessorCallBack);

            KeyboardFirmwareUpdater.KeyboardFirmwareUpdaterStatusEvent += onKeyboardFirmwareUpdaterStatusEvent;
            KeyboardFirmwareUpdater.KeyboardFirmwareUpdaterProgressEvent += onKeyboardFirmwareUpdaterProgressEvent;

            KeyboardFirmwareUpdater.Initialize();
        }

        /// <summary>
        /// Rebuilds the dictionary from scratch. The first two entries take the current property
        /// values, so a reset keeps the present grouping and zone layout, and both selected indices
        /// start at 0.
        /// </summary>
        void initDefaultsSettings()
        {
            _settings = new Dictionary<string, object>
            {
                { "IsStandardKeyGrouping", IsStandardKeyGrouping },
                { "Is13Zones", Is13Zones },
                { "ToggleKeyboardLighting", true },
                { "ToggleGameMode", false },
                { "GameMode", false },
                { "LockWinKey", true },
                { "LockLeftShiftKey", false },
                { "LockTabKey", false },
                { "LockAltKey", false },
                { "LockApplicationKey", false },
                { "PollingRateDelay", false },
                { "PollingRateDelaySelectedIndex", 0 },
                { "SleepTimer", false },
                { "SleepTimerSelectedIndex", 0 }
            };
        }

        /// <summary>
        /// Treats an empty dictionary as a duplicate. Otherwise it returns true when some queued
        /// dictionary has the same count and contains every pair of this one, with boxed values
        /// compared by Equals. For example, {GameMode: true} matches a queued {GameMode: true} but
        /// not {GameMode: false}.
        /// </summary>
        private bool settingsDuplicateEntryFinderCallBack(Dictionary<string, object> settings, Dictionary<string, object>[] settingsToCompareArray, IEnumerable<object> allValues)
        {
            if (settings.Count > 0)
            {
                if (settingsToCompareArray.Length > 0)
                {
                    foreach (Dictionary<string, object> settingsToCompare in settingsToCompareArray)
                    {
                        if ((settings.Count == settingsToCompare.Count) && (settings.Except(settingsToCompare).Any() == false))
                        {
                            return true;
                        }
                    }
                }
            }
            else
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Related keys form groups, and each group is handled once per batch through its Done
        /// flag. Most groups read their values from _settings rather than from the batch, so the
        /// device gets the latest stored state. Key remaps from all groups are collected and
        /// written in one pass at the end.
        /// </summary>
        private void settingsEntryProcessorCallBack(Dictionary<string, object> settings)
        {
            bool toggleLightingDone = false;
            bool toggleGameModeDone = false;
            bool toggleRepetitionRateDone = false;
            bool toggleSleepTimerDone = false;

            List<KeyboardDevice.NormalKeyData> normalKeyDataList = new List<KeyboardDevice.NormalKeyData>();

            foreach (KeyValuePair<string, object> setting in settings)
            {
                if (setting.Key == "PollingRateDelaySelectedIndex" || setting.Key == "PollingRateDelay")
                {
                    if (toggleRepetitionRateDone == false)
                    {
                        toggleRepetitionRateDone = true;

                        // Used when PollingRateDelay is off or missing.
                        KeyboardDevice.ReportRate reportRate = KeyboardDevice.ReportRate.MS_1;

                        object repetitionRateValue;
                        if (_settings.TryGetValue("PollingRateDelay", out repetitionRateValue))
                        {
                            if ((bool)repetitionRateValue)
                            {
                                object selectedRepetitionRateValue;
                                if (_settings.TryGetValue("PollingRateDelaySelectedIndex", out selectedRepetitionRateValue))
                                {
                                    // Shifts the selected index by one before casting, so index 0
                                    // maps to the numeric value 1 and index 2 to 3.
                                    reportRate = (KeyboardDevice.ReportRate)(byte)((int)selectedRepetitionRateValue + 1);
                                }
                            }
                        }

                        KeyboardDevice.ProfileId profileId;
                        KeyboardDevice.KeyMode keyMode;
                        KeyboardDevice.LanguageMode language;
                        KeyboardDevice.WelcomeMode welcomeMode;
                        KeyboardDevice.LockKeyStatus lockKey;
                        KeyboardDevice.ReportRate curRepetitionRate;

                        // Read-modify-write: the status fields are kept as the device reports them
                        // and only the rate is replaced. If GetStatus fails, nothing is written.
                        if (KeyboardDevice.GetStatus(_deviceManager, out profileId, out keyMode, out language, out welcomeMode, out lockKey, out curRepetitionRate))
                        {
                            KeyboardDevice.SetStatus(_deviceManager, profileId, keyMode, language, welcomeMode, lockKey, reportRate);
                        }
                    }
                }
                else if ((setting.Key == "SleepTimer") || (setting.Key == "SleepTimerSelectedIndex"))
                {
                    if (toggleSleepTimerDone == false)
                    {
                        toggleSleepTimerDone = true;

                        // Disabled unless SleepTimer is true; the selected index is shifted by
                        // one, as for the report rate.
                        KeyboardDevice.SleepTimer sleepTimer = KeyboardDevice.SleepTimer.Disable;

                        object sleepTimerValue;
                        if (_settings.TryGetValue("SleepTimer", out sleepTimerValue))
                        {
                            if ((bool)sleepTimerValue)
                            {
                                object selectedSleepTimerValue;
                                if (_settings.TryGetValue("SleepTimerSelectedIndex", out selectedSleepTimerValue))
                                {
                                    sleepTimer = (KeyboardDevice.SleepTimer)(byte)((int)selectedSleepTimerValue + 1);
                                }
                            }
                        }

                        // The lighting mode passed is always GoDark.
                        KeyboardDevice.SetSleepMode(_deviceManager, sleepTimer, KeyboardDevice.SleepLighting.GoDark);
                    }
                }
                else if (setting.Key == "IsStandardKeyGrouping")
                {
                    // Assigned through the property so the configuration number and its
                    // notifications are updated; this key takes its value from the batch, not from
                    // _settings.
                    IsStandardKeyGrouping = (bool)setting.Value;
                }
                else if (setting.Key == "Is13Zones")
                {
                    Is13Zones = (bool)setting.Value;
                }
                else if ((setting.Key == "ToggleKeyboardLighting") || (setting.Key == "ToggleGameMode"))
                {
                    if (toggleLightingDone == false)
                    {
                        toggleLightingDone = true;

                        object toggleKeyboardLightingValue = false;
                        object toggleGameModeValue = false;

                        _settings.TryGetValue("ToggleKeyboardLighting", out toggleKeyboardLightingValue);
                        _settings.TryGetValue("ToggleGameMode", out toggleGameModeValue);

                        // Making sure these toggles never collide
                        if ((bool)toggleKeyboardLightingValue == true)
                        {
                            toggleGameModeValue = false;
                        }

                        if ((bool)toggleGameModeValue == true)
                        {
                            toggleKeyboardLightingValue = false;
                        }

                        // Lighting wins when both toggles are true, because game mode is forced
                        // off first. The Alien key keeps its light-toggle function only while
                        // lighting is on; otherwise it is disabled.
                        if ((bool)toggleKeyboardLightingValue == true)
                        {
                            normalKeyDataList.Add(new KeyboardDevice.NormalKeyData(KeyboardDevice.NormlKeyAddress.AlienHeadKey, KeyboardDevice.NormalKeyFunction.Normal, (byte)KeyboardDevice.ScanCode.ToggleKBLight));
                        }
                        else
                        {
                            normalKeyDataList.Add(new KeyboardDevice.NormalKeyData(KeyboardDevice.NormlKeyAddress.AlienHeadKey, KeyboardDevice.NormalKeyFunction.Disbale, (byte)KeyboardDevice.ScanCode.ToggleKBLight));
                        }
                    }
                }
                else if ((setting.Key == "GameMode") || (setting.Key == "LockWinKey") || (setting.Key == "LockLeftShiftKey") || (setting.Key == "LockTabKey") ||
                         (setting.Key == "LockAltKey") || (setting.Key == "LockApplicationKey"))
                {
                    if (toggleGameModeDone == false)
                    {
                        toggleGameModeDone = true;

                        // When game mode was set by the Alien key, that state is kept instead of
                        // the stored GameMode value.
                        if (_isGameModeEnabledbyAlienHead == false)
                        {
                            // The indexer requires the GameMode key, which the defaults always
                            // provide.
                            _isGameModeEnabled = (bool)_settings["GameMode"];
                        }

                        // Each lock setting that is true disables its key and a false one restores
                        // it; LockAltKey covers both the left and right Alt keys.
                        if (_isGameModeEnabled == true)
                        {
                            object value;

                            if (_settings.TryGetValue("LockWinKey", out value))
                            {
                                if ((bool)value == true)
                                {
                                    normalKeyDataList.Add(new KeyboardDevice.NormalKeyData(KeyboardDevice.NormlKeyAddress.WinKey, KeyboardDevice.NormalKeyFunction.Disbale, (byte)KeyboardDevice.ScanCode.WinKey));
                                }
                                else
                                {
                                    normalKeyDataList.Add(new KeyboardDevice.NormalKeyData(KeyboardDevice.NormlKeyAddress.WinKey, KeyboardDevice.NormalKeyFunction.Normal, (byte)KeyboardDevice.ScanCode.WinKey));
                                }
                            }

                            if (_settings.TryGetValue("LockLeftShiftKey", out value))
                            {
                                if ((bool)value == true)
                                {
                                    normalKeyDataList.Add(new KeyboardDevice.NormalKeyData(KeyboardDevice.NormlKeyAddress.LeftShiftKey, KeyboardDevice.NormalKeyFunction.Disbale, (byte)KeyboardDevice.ScanCode.LeftShiftKey));
                                }
                                else
                                {
                                    normalKeyDataList.Add(new KeyboardDevice.NormalKeyData(KeyboardDevice.NormlKeyAddress.LeftShiftKey, KeyboardDevice.NormalKeyFunction.Normal, (byte)KeyboardDevice.ScanCode.LeftShiftKey));
                                }
                            }

                            if (_settings.TryGetValue("LockTabKey", out value))
                            {
                                if ((bool)value == true)
                                {
                                    normalKeyDataList.Add(new KeyboardDevice.NormalKeyData(KeyboardDevice.NormlKeyAddress.TabKey, KeyboardDevice.NormalKeyFunction.Disbale, (byte)KeyboardDevice.ScanCode.TabKey));
                                }
                                else
                                {
                                    normalKeyDataList.Add(new KeyboardDevice.NormalKeyData(KeyboardDevice.NormlKeyAddress.TabKey, KeyboardDevice.NormalKeyFunction.Normal, (byte)KeyboardDevice.ScanCode.TabKey));
                                }
                            }

                            if (_settings.TryGetValue("LockAltKey", out value))
                            {
                                if ((bool)value == true)
                                {
                                    normalKeyDataList.Add(new KeyboardDevice.NormalKeyData(KeyboardDevice.NormlKeyAddress.LeftAltKey, KeyboardDevice.NormalKeyFunction.Disbale, (byte)KeyboardDevice.ScanCode.LeftAltKey));
                                    normalKeyDataList.Add(new KeyboardDevice.NormalKeyData(KeyboardDevice.NormlKeyAddress.RightAltKey, KeyboardDevice.NormalKeyFunction.Disbale, (byte)KeyboardDevice.ScanCode.RightAltKey));
                                }
                                else
                                {
                                    normalKeyDataList.Add(new KeyboardDevice.NormalKeyData(KeyboardDevice.NormlKeyAddress.LeftAltKey, KeyboardDevice.NormalKeyFunction.Normal, (byte)KeyboardDevice.ScanCode.LeftAltKey));
                                    normalKeyDataList.Add(new KeyboardDevice.NormalKeyData(KeyboardDevice.NormlKeyAddress.RightAltKey, KeyboardDevice.NormalKeyFunction.Normal, (byte)KeyboardDevice.ScanCode.RightAltKey));
                                }
                            }

                            if (_settings.TryGetValue("LockApplicationKey", out value))
                            {
                                if ((bool)value == true)
                                {
                                    normalKeyDataList.Add(new KeyboardDevice.NormalKeyData(KeyboardDevice.NormlKeyAddress.ApplicationKey, KeyboardDevice.NormalKeyFunction.Disbale, (byte)KeyboardDevice.ScanCode.ApplicationKey));
                                }
                                else
                                {
                                    normalKeyDataList.Add(new KeyboardDevice.NormalKeyData(KeyboardDevice.NormlKeyAddress.ApplicationKey, KeyboardDevice.NormalKeyFunction.Normal, (byte)KeyboardDevice.ScanCode.ApplicationKey));
                                }
                            }
                        }
                        else
                        {
                            // With game mode off, all six keys are restored to normal, whatever
                            // the lock settings say.
                            normalKeyDataList.Add(new KeyboardDevice.NormalKeyData(KeyboardDevice.NormlKeyAddress.WinKey, KeyboardDevice.NormalKeyFunction.Normal, (byte)KeyboardDevice.ScanCode.WinKey));
                            normalKeyDataList.Add(new KeyboardDevice.NormalKeyData(KeyboardDevice.NormlKeyAddress.LeftShiftKey, KeyboardDevice.NormalKeyFunction.Normal, (byte)KeyboardDevice.ScanCode.LeftShiftKey));
                            normalKeyDataList.Add(new KeyboardDevice.NormalKeyData(KeyboardDevice.NormlKeyAddress.TabKey, KeyboardDevice.NormalKeyFunction.Normal, (byte)KeyboardDevice.ScanCode.TabKey));
                            normalKeyDataList.Add(new KeyboardDevice.NormalKeyData(KeyboardDevice.NormlKeyAddress.LeftAltKey, KeyboardDevice.NormalKeyFunction.Normal, (byte)KeyboardDevice.ScanCode.LeftAltKey));
                            normalKeyDataList.Add(new KeyboardDevice.NormalKeyData(KeyboardDevice.NormlKeyAddress.RightAltKey, KeyboardDevice.NormalKeyFunction.Normal, (byte)KeyboardDevice.ScanCode.RightAltKey));
                            normalKeyDataList.Add(new KeyboardDevice.NormalKeyData(KeyboardDevice.NormlKeyAddress.ApplicationKey, KeyboardDevice.NormalKeyFunction.Normal, (byte)KeyboardDevice.ScanCode.ApplicationKey));
                        }
                    }
                }
            }

            // Written only when a group produced entries. The same list goes to all three
            // profiles, so the remaps hold whichever profile is active.
            if (normalKeyDataList.Count > 0)
            {
                KeyboardDevice.SetKey(_deviceManager, KeyboardDevice.ProfileId.First, normalKeyDataList);
                KeyboardDevice.SetKey(_deviceManager, KeyboardDevice.ProfileId.Second, normalKeyDataList);
                KeyboardDevice.SetKey(_deviceManager, KeyboardDevice.ProfileId.Third, normalKeyDataList);
            }
        }

        /// <summary>
        /// This method will update the settings with the received values, if settings == null update with default values
        /// </summary>
        /// <param name="settings">the settings to update</param>
        public void UpdateSettings(IDictionary<string, string> settings)
        {
            // Shares the lock with Start, Stop and the profile members.
            lock (this)
            {
                try
                {
                    if (settings != null)
                    {
                        Dictionary<string, object> settingsToUpdate = new Dictionary<string, object>();

                        foreach (KeyValuePair<string, string> setting in settings)
                        {
                            // Keys not already in _settings are ignored, so new names can only
                            // come from the defaults. Calls made before the defaults are loaded
                            // end in the catch below and are dropped.
                            if (_settings.ContainsKey(setting.Key))
                            {
                                object value = _settings[setting.Key];

                                int intValue;
                                // Tries int first, then bool; text matching neither keeps the
                                // stored value. For example, "2" becomes int 2 and "True" becomes
                                // true.
                                if (int.TryParse(setting.Value, out intValue))
                                {
                                    value = intValue;
                                }
                                else
                                {
                                    bool boolValue;
                                    if (bool.TryParse(setting.Value, out boolValue))
                                    {
                                        value = boolValue;
                                    }
                                }

                                _settings[setting.Key] = value;
                                settingsToUpdate.Add(setting.Key, value);
                            }
                        }

                        if (settingsToUpdate.Count > 0)
                        {
                            // All accepted keys go as one batch, so grouped keys such as
                            // SleepTimer and SleepTimerSelectedIndex are handled together.
                            _settingsQueuer(settingsToUpdate);
                        }
                    }
                    else
                    {
                        initDefaultsSettings();
                        // A copy is queued so later edits to _settings do not change the queued
                        // entry.
                        _settingsQueuer(new Dictionary<string, object>(_settings));
                    }
                }
                catch (Exception)
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Runs under the instance lock, and the order matters: the firmware revision is parsed
        /// before anything checks feature support, and the defaults exist before the macro
        /// processor can trigger settings changes.
        /// </summary>
        public void Start()
        {
            lock (this)
            {
                parseFirmwareVersion(DeviceDiscovery.GetHadwareIdsFromInterfaceName(_deviceManager.InterfaceName));

                UpdateSettings(null);

                ushort vid;
                // Substring(2) drops the "0x" prefix before hex parsing; a failed parse leaves 0.
                ushort.TryParse(_deviceManager.MetaData.DeviceInfo.VID.Substring(2), NumberStyles.AllowHexSpecifier, null, out vid);

                ushort pid;
                ushort.TryParse(_deviceManager.MetaData.DeviceInfo.PID.Substring(2), NumberStyles.AllowHexSpecifier, null, out pid);

                if (MacroEngine.Initialize() == true)
                {
                    // Polls up to 500 times with 10 ms pauses, about five seconds, until the HID
                    // handle appears. If it never does, no macro processor is attached and the
                    // handle stays zero.
                    for (int i = 0; i < 500; i++)
                    {
                        _deviceHandle = MacroEngine.FindHidDeviceHandle(vid, pid, 5, 0, 1, 12);

                        if (_deviceHandle != UIntPtr.Zero)
                        {
                            _macroProcessor = MacroEngine.GetMacroProcessorForDevice(_deviceHandle, null, getKeyActionCallbackHid);
                            break;
                        }

                        Thread.Sleep(10);
                    }
                }

                // Puts the device on the first profile at start; SetProfileId skips the device
                // when its cached profile already equals First.
                SetProfileId(KeyboardDevice.ProfileId.First);

                _deviceMetaDataDownloader = new DeviceMetaDataDownloader(vid, pid, "https://release-download.example/firmwares/", "https://test-download.example/firmwares/");
                // The handlers are attached before Start so no completion event is missed.
                _deviceMetaDataDownloader.DownloadMetaDataCompleteEvent += onDownloadMetaDataCompleteEvent;
                _deviceMetaDataDownloader.DownloadFileProgressEvent += onDownloadFileProgressEvent;
                _deviceMetaDataDownloader.DownloadFileCompleteEvent += onDownloadFileCompleteEvent;
                _deviceMetaDataDownloader.Start();
            }
        }

        public void Stop()
        {
            lock (this)
            {
                // Both fields are reset after release, so a second Stop does nothing.
                if (_deviceHandle != UIntPtr.Zero)
                {
                    // Stop the Macro Engine for this device
                    MacroEngine.RemoveMacroProcessorForDevice(_deviceHandle);
                    _deviceHandle = UIntPtr.Zero;
                }

                if (_deviceMetaDataDownloader != null)
                {
                    _deviceMetaDataDownloader.Stop();
                    _deviceMetaDataDownloader = null;
                }
            }
        }

        /// <summary>
        /// Reads a 32-bit key code in machine byte order from byte 1 of the HID report. A press of
        /// MacroMode, Alien or ProfileSwitch is only remembered; M1 to M5 return their press action
        /// at once. A Break report acts on the remembered key. Any other code returns null with all
        /// outputs zero.
        /// </summary>
        private KeyAction getKeyActionCallbackHid(byte[] hidData, long timeStamp, out ushort makeCode, out ushort flags, out ushort vKey, out uint message, out uint extraInformation)
        {
            KeyAction action = null;

            makeCode = 0;
            flags = 0;
            vKey = 0;
            message = 0;
            extraInformation = 0;

            var key = (KeyboardDevice.KeyCode)BitConverter.ToUInt32(hidData, 1);

            switch (key)
            {
                case KeyboardDevice.KeyCode.MacroMode:
                case KeyboardDevice.KeyCode.Alien:
                case KeyboardDevice.KeyCode.ProfileSwitch:
                    {
                        _lastKeyCode = key;
                        break;
                    }

                case KeyboardDevice.KeyCode.M1:
                case KeyboardDevice.KeyCode.M2:
                case KeyboardDevice.KeyCode.M3:
                case KeyboardDevice.KeyCode.M4:
                case KeyboardDevice.KeyCode.M5:
                    {
                        _lastKeyCode = key;
                        action = handleMacroKey(_lastKeyCode, false, out makeCode, out flags);
                        break;
                    }

                case KeyboardDevice.KeyCode.Break:
                    {
                        if (_lastKeyCode == KeyboardDevice.KeyCode.MacroMode)
                        {
                            int currentMode = _deviceManager.MacroModeProvider.CurrentMode;
                            int macroModesCount = _deviceManager.MacroModeProvider.MacroModesCount;

                            // Cycles through the modes: with 3 modes and current mode 2, the next
                            // is 0; from mode 1 it is 2.
                            if ((currentMode + 1) == macroModesCount)
                            {
                                _deviceManager.MacroModeProvider.SetMode(0);
                            }
                            else
                            {
                                _deviceManager.MacroModeProvider.SetMode(currentMode + 1);
                            }
                        }
                        else if (_lastKeyCode == KeyboardDevice.KeyCode.Alien)
                        {
                            if (IsGameModeEnabled == true)
                            {
                                IsGameModeEnabled = false;
                            }
                            else
                            {
                                IsGameModeEnabled = true;
                            }
                        }
                        else if (_lastKeyCode == KeyboardDevice.KeyCode.ProfileSwitch)
                        {
                            KeyboardDevice.ProfileId profileId;
                            KeyboardDevice.KeyMode keyMode;
                            KeyboardDevice.LanguageMode language;
                            KeyboardDevice.WelcomeMode welcomeMode;
                            KeyboardDevice.LockKeyStatus lockKey;
                            KeyboardDevice.ReportRate repetitionRate;
                            // Records the profile the device switched to, then forces the device
                            // back to First. Because the cache was just set to the device's
                            // profile, SetProfileId sees the difference and writes First.
                            if (KeyboardDevice.GetStatus(_deviceManager, out profileId, out keyMode, out language, out welcomeMode, out lockKey, out repetitionRate))
                            {
                                lock (this)
                                {
                                    _currentProfileId = profileId;
                                }

                                SetProfileId(KeyboardDevice.ProfileId.First);
                            }
                        }
                        else if ((_lastKeyCode == KeyboardDevice.KeyCode.M1) ||
                                 (_lastKeyCode == KeyboardDevice.KeyCode.M2) ||
                                 (_lastKeyCode == KeyboardDevice.KeyCode.M3) ||
                                 (_lastKeyCode == KeyboardDevice.KeyCode.M4) ||
                                 (_lastKeyCode == KeyboardDevice.KeyCode.M5))
                        {
                            // Same lookup as the press, with flags 1 to mark the key release.
                            action = handleMacroKey(_lastKeyCode, true, out makeCode, out flags);
                        }

                        // Reset so a second Break without a new press does nothing.
                        _lastKeyCode = KeyboardDevice.KeyCode.Break;

                        break;
                    }
            }

            return action;
        }

        /// <summary>
        /// M1 to M5 map to make codes 4 to 8, which also serve as the KeyID to look up; any other
        /// key leaves 0. Returns the first action for that key in the current mode whose type is
        /// Macro or POLL_MACRO, or null.
        /// </summary>
        private KeyAction handleMacroKey(KeyboardDevice.KeyCode keyCode, bool isBreak, out ushort makeCode, out ushort flags)
        {
            KeyAction action = null;

            makeCode = 0;
            flags = (ushort)(isBreak == true ? 1 : 0);

            // Determine the Macros
            if (keyCode == KeyboardDevice.KeyCode.M1)
            {
                makeCode = 0x04;
            }
            else if (keyCode == KeyboardDevice.KeyCode.M2)
            {
                makeCode = 0x05;
            }
            else if (keyCode == KeyboardDevice.KeyCode.M3)
            {
                makeCode = 0x06;
            }
            else if (keyCode == KeyboardDevice.KeyCode.M4)
            {
                makeCode = 0x07;
            }
            else if (keyCode == KeyboardDevice.KeyCode.M5)
            {
                makeCode = 0x08;
            }

            var actionPerKey = _deviceManager.MacroDevice.CurrentActionsPerKey;

            if (actionPerKey != null)
            {
                int keyId = makeCode;
                var keyAction = actionPerKey.FirstOrDefault(k => k.KeyID == keyId);

                if (keyAction != null)
                {
                    var actionPerMode = keyAction.ActionPerMode.FirstOrDefault(m => ((m.ModeID == _deviceManager.MacroModeProvider.CurrentMode) && ((m.Macro.ActionType == ActionType.Macro) || (m.Macro.ActionType == ActionType.POLL_MACRO))));

                    if (actionPerMode != null)
                    {
                        action = actionPerMode.Macro;
                    }
                }
            }

            return action;
        }

        /// <summary>
        /// This method will parse the messages received from the software
        /// </summary>
        /// <param name="message">the received message</param>
        public void ProcessMessage(string message)
        {
            // Contains matches the prefix anywhere in the text, and the split on ':' must give
            // exactly three parts. The value is compared case-insensitively with "true", so
            // anything else means false. These commands are queued directly and do not update
            // _settings.
            if (message.Contains("cmd:IsStandardKeyGroupingChanged:") == true)
            {
                string[] strings = message.Split(':');

                if (strings.Length == 3)
                {
                    bool enable = strings[2].ToLower() == "true";

                    Dictionary<string, object> settings = new Dictionary<string, object>();
                    settings.Add("IsStandardKeyGrouping", enable);

                    _settingsQueuer(settings);
                }
            }
            else if (message.Contains("cmd:Is13ZonesChanged:") == true)
            {
                string[] strings = message.Split(':');

                if (strings.Length == 3)
                {
                    bool enable = strings[2].ToLower() == "true";

                    Dictionary<string, object> settings = new Dictionary<string, object>();
                    settings.Add("Is13Zones", enable);

                    _settingsQueuer(settings);
                }
            }
            else if (message == "cmd:GetCurrentFirmwareVersion")
            {
                _deviceManager.FireSendMessage("response:GetCurrentFirmwareVersion:" + _currentFirmwareVersion);
            }
            else if (message == "cmd:CheckForUpdate")
            {
                // Checks for an update only after Start has created the downloader; the result
                // arrives through onDownloadMetaDataCompleteEvent.
                if (_deviceMetaDataDownloader != null)
                {
                    _deviceMetaDataDownloader.DownloadMetaData();
                }
            }
            else if (message == "cmd:UpdateFirmware")
            {
                // Needs metadata from an earlier successful check; otherwise the command is
                // ignored without a response.
                if ((_deviceMetaDataDownloader != null) && (_deviceUpdateMetaData != null))
                {
                    _deviceMetaDataDownloader.DownloadFile(_deviceUpdateMetaData.BaseURL + _deviceUpdateMetaData.File);
                }
            }
            else if (message == "cmd:UpdateFirmwareDone")
            {
                // Clears the firmware-update mark that startUpdateProcess set, here with true.
                _deviceManager.DeviceRepository.UnmarkDeviceForFirmwareUpdateProcess(_deviceManager, true);
            }
            else if (message == "cmd:ResetDevice")
            {
                KeyboardDevice.ResetDefaults(_deviceManager);
                _deviceManager.FireSendMessage("response:ResetDevice");
            }
        }

        /// <summary>
        /// Takes the first hardware id containing "REV_", splits it on '&amp;' and strips the
        /// prefix from the matching field; for example "...&amp;REV_0046&amp;..." gives "0046". The
        /// stored version stays unchanged when nothing matches.
        /// </summary>
        private void parseFirmwareVersion(string[] hadwareIds)
        {
            if (hadwareIds != null)
            {
                var hardwareId = hadwareIds.FirstOrDefault(h => h.Contains("REV_"));

                if (hardwareId != null)
                {
                    var fieldList = hardwareId.Split('&');

                    var field = fieldList.FirstOrDefault(s => s.Contains("REV_"));

                    if (field != null)
                    {
                        _currentFirmwareVersion = field.Replace("REV_", "");
                    }
                }
            }
        }

        private void onDownloadMetaDataCompleteEvent(object sender, byte[] data, string errorString, HttpStatusCode httpStatusCode)
        {
            // Only a body with status OK is parsed. Parse errors are swallowed, and
            // CheckForUpdateDone is sent in every case.
            if ((data != null) &&
                (httpStatusCode == HttpStatusCode.OK))
            {
                try
                {
                    DeviceUpdateMetaData deviceUpdateMetaData = JsonConvert.DeserializeObject<DeviceUpdateMetaData>(Encoding.UTF8.GetString(data));

                    lock (this)
                    {
                        _deviceUpdateMetaData = deviceUpdateMetaData;
                    }

                    // Both versions are compared as hex numbers, and a new version is reported
                    // only when it is higher: current "0045" (69) against "0046" (70) sends
                    // NewFirmwareVersion.
                    if (_currentFirmwareVersion != _deviceUpdateMetaData.Version)
                    {
                        ushort currentFwVersion;
                        ushort.TryParse(_currentFirmwareVersion, NumberStyles.AllowHexSpecifier, null, out currentFwVersion);

                        ushort newFwVersion;
                        ushort.TryParse(_deviceUpdateMetaData.Version, NumberStyles.AllowHexSpecifier, null, out newFwVersion);

                        if (newFwVersion > currentFwVersion)
                        {
                            _deviceManager.FireSendMessage("response:NewFirmwareVersion:" + _deviceUpdateMetaData.Version);
                        }
                    }
                }
                catch (Exception)
                {
                }
            }

            _deviceManager.FireSendMessage("response:CheckForUpdateDone");
        }

        private void onDownloadFileProgressEvent(object sender, int progressPercentage)
        {
            _deviceManager.FireSendMessage("response:UpdateFirmware:FileDownloadProgress:" + progressPercentage);
        }

        /// <summary>
        /// A non-OK status reports its numeric code. A successful download starts the update only
        /// while the device has an interface name.
        /// </summary>
        private void onDownloadFileCompleteEvent(object sender, string localDownloadFilePath, HttpStatusCode httpStatusCode)
        {
            if (httpStatusCode != HttpStatusCode.OK)
            {
                _deviceManager.FireSendMessage("response:UpdateFirmware:FileDownloadError:" + (int)httpStatusCode);
            }
            else
            {
                if (_deviceManager.InterfaceName != null)
                {
                    startUpdateProcess(localDownloadFilePath);
                }
            }
        }

        /// <summary>
        /// Extracts the archive into a new random temp folder, reporting progress 10 then 100. It
        /// then takes the first .exe at the folder's top level and hands it to the static updater.
        /// The device is marked before the updater starts and unmarked whenever it cannot start.
        /// </summary>
        private void startUpdateProcess(string localDownloadFilePath)
        {
            // Build the temp directory path
            string tempDirectoryPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

            _deviceManager.FireSendMessage("response:UpdateFirmware:FileExtractProgress:" + 10);

            // Extract the whole zip file in temp location
            try
            {
                ZipFile.ExtractToDirectory(localDownloadFilePath, tempDirectoryPath);

                _deviceManager.FireSendMessage("response:UpdateFirmware:FileExtractProgress:" + 100);
            }
            catch (Exception ex)
            {
                // Extraction failures report the exception's HResult and stop before the device is
                // marked.
                _deviceManager.FireSendMessage("response:UpdateFirmware:FileExtractError:" + ex.HResult);
                return;
            }

            // Find the application file path
            var fileList = Directory.GetFiles(tempDirectoryPath, "*.exe");
            if ((fileList != null) && (fileList.Length > 0))
            {
                string updateApplicationPath = fileList[0];

                // Mark the device is undergoing a firmware update
                _deviceManager.DeviceRepository.MarkDeviceForFirmwareUpdateProcess(_deviceManager);

                if (KeyboardFirmwareUpdater.StartUpdater(updateApplicationPath, tempDirectoryPath, _keyboardType, _deviceManager.InterfaceName) == false)
                {
                    _deviceManager.DeviceRepository.UnmarkDeviceForFirmwareUpdateProcess(_deviceManager, false);
                    _deviceManager.FireSendMessage("response:UpdateFirmware:UpdateError:" + (int)KeyboardFirmwareUpdaterStatus.ErrorUpdateStarterFile);
                }
            }
            else
            {
                _deviceManager.DeviceRepository.UnmarkDeviceForFirmwareUpdateProcess(_deviceManager, false);
                _deviceManager.FireSendMessage("response:UpdateFirmware:UpdateError:" + (int)KeyboardFirmwareUpdaterStatus.ErrorNoFilesInArchive);
            }
        }

        /// <summary>
        /// The event is static, so only statuses for this interface are handled. On Done the device
        /// stays marked until the UpdateFirmwareDone command arrives; any other status besides
        /// Started is reported as an error and unmarks it.
        /// </summary>
        private void onKeyboardFirmwareUpdaterStatusEvent(KeyboardFirmwareUpdaterStatus status, string interfaceName)
        {
            if (interfaceName == _deviceManager.InterfaceName)
            {
                if (status == KeyboardFirmwareUpdaterStatus.Started)
                {
                    _deviceManager.FireSendMessage("response:UpdateFirmware:UpdateProgress:" + 0);
                }
                else if (status == KeyboardFirmwareUpdaterStatus.Done)
                {
                    _deviceManager.FireSendMessage("response:UpdateFirmware:UpdateDone");
                }
                else
                {
                    _deviceManager.FireSendMessage("response:UpdateFirmware:UpdateError:" + (int)status);

                    _deviceManager.DeviceRepository.UnmarkDeviceForFirmwareUpdateProcess(_deviceManager, false);
                }
            }
        }

        /// <summary>
        /// Forwards updater progress only for this device's interface.
        /// </summary>
        void onKeyboardFirmwareUpdaterProgressEvent(int progress, string interfaceName)
        {
            if (interfaceName == _deviceManager.InterfaceName)
            {
                _deviceManager.FireSendMessage("response:UpdateFirmware:UpdateProgress:" + progress);
            }
        }

        /// <summary>
        /// Nothing is done when the cached profile already equals the target, so a stale cache can
        /// skip the device. Otherwise it reads the device status. If the device is already on the
        /// target, only the cache is synced. If not, the status is rewritten with the new profile
        /// and the other fields kept, and the cache changes only when that write succeeds.
        /// </summary>
        internal void SetProfileId(KeyboardDevice.ProfileId newProfileId)
        {
            lock (this)
            {
                if (_currentProfileId != newProfileId)
                {
                    KeyboardDevice.ProfileId profileId;
                    KeyboardDevice.KeyMode keyMode;
                    KeyboardDevice.LanguageMode language;
                    KeyboardDevice.WelcomeMode welcomeMode;
                    KeyboardDevice.LockKeyStatus lockKey;
                    KeyboardDevice.ReportRate repetitionRate;

                    if (KeyboardDevice.GetStatus(_deviceManager, out profileId, out keyMode, out language, out welcomeMode, out lockKey, out repetitionRate))
                    {
                        if (profileId != newProfileId)
                        {
                            if (KeyboardDevice.SetStatus(_deviceManager, newProfileId, keyMode, language, welcomeMode, lockKey, repetitionRate))
                            {
                                _currentProfileId = newProfileId;
                            }
                        }
                        else
                        {
                            _currentProfileId = profileId;
                        }
                    }
                }
            }
        }

        internal IList<CustomAction> GetCustomActions()
        {
            // Always returns null, so callers must handle a null list.
            return null;
        }
    }
}
