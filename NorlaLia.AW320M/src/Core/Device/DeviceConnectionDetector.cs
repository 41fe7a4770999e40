/*
 * Tracks the connection and battery status of one device and turns changes into "response:..."
 * messages sent through the device manager. The constructor decides whether the device is
 * wireless. Start does a first Bluetooth LE battery read when the product id calls for it and
 * starts a timer that keeps polling battery status. For a wireless device that is disconnected, a
 * macro-engine HID callback watches input reports for connect and disconnect events; switching
 * IsConnected stops or restarts that listener around the manager notification. Stop undoes the
 * timer and the listener.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using SOLRATRA.FX.Core;
using SOLRATRA.FX.Core.Constant;
using SOLRATRA.FX.Core.HID;
using SOLRATRA.FX.Core.Macro;
using SOLRATRA.Macro.Engine.Classes;
using BluetoothDeviceDetector.Classes;
using LoggerUtility;
using LoggerUtility.Factories;

namespace NorlaLia.Core.Device
{
    internal class DeviceConnectionDetector
    {
        /// <summary>
        /// Assumed connected until the constructor or a HID connect/disconnect report says
        /// otherwise.
        /// </summary>
        private bool _isConnected = true;
        private int _connectionMode = 1;
        private System.Threading.Timer _batteryCheckTimer;
        private int _batteryLevel = 100;
        /// <summary>
        /// Last reported battery state: -1 at startup and reset to -1 on disconnect. As long as no
        /// state constant equals -1, the next computed state counts as a change and a toast message
        /// is sent.
        /// </summary>
        private int _batteryState = -1;
        private bool _isBatteryCharging = false;
        private bool _isBatteryQCCharging = false;
        private bool _isEndurancemodeON = false;
        private bool _isBatteryCritical = false;
        /// <summary>
        /// Thresholds in percent used by GetBatteryState; a level at or below CRITICAL is flashing
        /// red, and a level at or below LOW is solid red.
        /// </summary>
        private int CRITICAL_BATTERY_LEVEL = 3;
        private int LOW_BATTERY_LEVEL = 10;
        private Common.DeviceManager _deviceManager;
        private UIntPtr _deviceHandle;
        private MacroProcessor _macroProcessor;
        private bool _isWireless = false;
        /// <summary>
        /// True only while a GetBatteryLevel call is running, from its first line to its last.
        /// </summary>
        public bool _batteryLevelCheckInProgress = false;
        BLEGATTServiceProvider gattServiceProvider;
        private static readonly ILogger logger = LoggerFactory.LoggerInstance;

        public bool IsWireless
        {
            get { return _isWireless; }
        }

        public bool IsConnected
        {
            get { return _isConnected; }
            // Does nothing when the value is unchanged, so the manager is told only about real
            // transitions.
            set
            {
                if (value != _isConnected)
                {
                    _isConnected = value;

                    if (!_isConnected)
                    {
                        _batteryState = -1;
                    }
                    else
                    {
                        // The HID listener is removed before the manager reacts to a connect, and
                        // on disconnect it is started only after the manager has been notified.
                        StopMacroEngine();
                    }

                    // Sent after the battery state reset, so a reconnect always reports a fresh
                    // toast state.
                    _deviceManager.ConnectionChanged(_isConnected);

                    if (!_isConnected)
                    {
                        StartMacroEngine();
                    }
                }
            }
        }

        public int ConnectionMode
        {
            get { return _connectionMode; }
            // Only a changed mode is stored and forwarded to the manager.
            set
            {
                if (value != _connectionMode)
                {
                    _connectionMode = value;
                    _deviceManager.ConnectionModeChanged(_connectionMode);
                }
            }
        }

        public int BatteryLevel
        {
            get { return _batteryLevel; }
            // Stores the value only; unlike GetBatteryLevel it sends no message and does not
            // update the battery state.
            set
            {
                if (value != _batteryLevel)
                {
                    _batteryLevel = value;
                }
            }
        }

        public bool IsBatteryCharging
        {
            get { return _isBatteryCharging; }
            set
            {
                _isBatteryCharging = value;
            }
        }

        public bool IsBatteryQCCharging
        {
            get { return _isBatteryQCCharging; }
            set
            {
                _isBatteryQCCharging = value;
            }
        }

        public bool IsEndurancemodeON
        {
            get { return _isEndurancemodeON; }
            set
            {
                _isEndurancemodeON = value;
            }
        }

        public bool IsBatteryCritical
        {
            get { return _isBatteryCritical; }
            set
            {
                if (value != _isBatteryCritical)
                {
                    _isBatteryCritical = value;
                }
            }
        }

        public DeviceConnectionDetector(Common.DeviceManager deviceManager)
        {
            _deviceManager = deviceManager;

            // For the wired-USB product id the link state is read from the RF receiver. A device
            // in wireless connection mode keeps the default connected value, and any non-wireless
            // device is forced to connected.
            if (_deviceManager.PPid == (int)AlienUsbId.CyberelBtUsbWiredUsbPID)
            {
                _isWireless = true;
                MouseDevice.GetRFConnectionStatus(_deviceManager, out _isConnected);
            }
            else if (_deviceManager.ConnectionMode == (DeviceConnectionMode)Constant.DeviceConnectionMode.Wireless)
            {
                _isWireless = true;
            }

            logger?.WriteLine("IsWireless : " + _isWireless);

            if (!_isWireless)
            {
                _isConnected = true;
            }

            // Reports the wireless flag once, while the detector is being built.
            _deviceManager.FireSendMessage("response:IsWireless:" + (_isWireless ? "true" : "false"));
        }

        public void Start()
        {
            // Blocks until the Bluetooth LE setup finishes. It only does work for the BTLE product
            // id.
            GetBatteryLevelBTModeGattService();

            if (_batteryCheckTimer == null)
            {
                // First poll after 5 seconds, then every 300000 ms (5 minutes) on a thread-pool
                // thread. The null check keeps a second Start call from making a second timer.
                _batteryCheckTimer = new System.Threading.Timer(this.OnTimer, null, 5000, 300000);
            }

            // A wireless device that starts out disconnected needs the HID listener so its
            // reconnect report can be seen.
            if (_isWireless && !_isConnected)
            {
                StartMacroEngine();
            }
        }

        public void Stop()
        {
            if (_batteryCheckTimer != null)
            {
                _batteryCheckTimer.Dispose();
                _batteryCheckTimer = null;
            }

            // Only wireless devices ever start the macro engine, so only they need it removed
            // here.
            if (_isWireless)
            {
                StopMacroEngine();
            }
        }

        private void GetBatteryLevelBTModeGattService()
        {
            try
            {
                if (_deviceManager.PPid == (int)AlienUsbId.CyberelPurplePidBTLE)
                {
                    // Subscribes before Initialize, so a battery event raised during
                    // initialization is not missed.
                    gattServiceProvider = new BLEGATTServiceProvider();
                    gattServiceProvider.BatteyLevelBTModeEvent += GattServiceProvider_BatteyLevelBTModeEvent;
                    // Runs the async setup on the thread pool and waits on it synchronously. A
                    // failure comes back as an exception, which the catch below only logs.
                    Task.Run(async () => await (gattServiceProvider?.Initialize(_deviceManager.PVid, _deviceManager.PPid))).Wait();
                }
            }
            catch (Exception)
            {
                logger?.WriteLine("Exception in GetBatteryLevelBTModeGattService() method");
            }
        }

        private void GattServiceProvider_BatteyLevelBTModeEvent(object sender, int batteryLevel)
        {

            if (_deviceManager.PPid == (int)AlienUsbId.CyberelPurplePidBTLE)
            {
                // Events are ignored unless the provider reports the device as connected, so a
                // stale level is not published.
                if (gattServiceProvider != null && gattServiceProvider.IsDeviceConnected())
                {
                    // The level is stored and sent even when it has not changed, unlike the RF
                    // path in GetBatteryLevel.
                    _batteryLevel = batteryLevel;
                    string message = "response:GetBatteryLevelStatus:" + batteryLevel;
                    _deviceManager.FireSendMessage(message);

                    logger?.WriteLine("COMM DLL : Fire response:GetBatteryLevelStatus:" + batteryLevel);

                    // The state is recomputed silently here; no NotifyBatteryStateToast message is
                    // sent from this path.
                    _batteryState = GetBatteryState();
                }
            }
        }

        /// <summary>
        /// Timer callback: the state argument is unused, and each tick reports only the values that
        /// changed.
        /// </summary>
        public void OnTimer(object stateInfo)
        {
            
            logger?.WriteLine("Comm DLL: OnTimer(). Call GetBatteryLevel");

            GetBatteryLevel(false);
            
        }

        /// <summary>
        /// With bReportAlways true, every status message is sent even if nothing changed. With
        /// false, only changes are sent.
        /// </summary>
        public void GetBatteryLevel(bool bReportAlways)
        {
            _batteryLevelCheckInProgress = true;

            if (_deviceManager.PPid == (int)AlienUsbId.CyberelPurplePidBTLE && gattServiceProvider != null)
            {
                // BTLE devices are polled synchronously through the same handler the GATT event
                // uses.
                GattServiceProvider_BatteyLevelBTModeEvent(gattServiceProvider, gattServiceProvider.GetBatteryLevel());
            }
            else
            {
                bool bIsConnected;
                int iBatteryLevel;
                bool bIsCharging;
                bool bIsCritical;
                bool bIsBatteryQCCharging;
                bool bIsBatteryInEnduranceMode = false;

                // When the RF status query returns false, nothing is updated or reported for this
                // poll.
                if (MouseDevice.GetRFBatteryStatus(_deviceManager, out bIsConnected, out iBatteryLevel, out bIsCharging, out bIsCritical, out bIsBatteryQCCharging, out bIsBatteryInEnduranceMode))
                {
                    // Registry values, when present, override the level, critical and charging
                    // values the device reported.
                    iBatteryLevel = ReadBatteryLevelFromRegistry(iBatteryLevel);                    
                    bIsCritical = ReadBatteryCriticalFromRegistry(bIsCritical);
                    bIsCharging = ReadBatteryChargingFromRegistry(bIsCharging);

                    // The quick-charge flag is updated before UpdateBatteryState runs, because
                    // that method skips the toast while quick charging.
                    if ((bIsBatteryQCCharging != _isBatteryQCCharging) || bReportAlways)
                    {
                        _isBatteryQCCharging = bIsBatteryQCCharging;
                        _deviceManager.FireSendMessage("response:GetQCBatteryChargingStatus:" + (_isBatteryQCCharging ? "true" : "false"));
                        logger?.WriteLine("COMM DLL : Fire response:GetQCBatteryChargingStatus: " + _isBatteryQCCharging);
                    }

                    if ((bIsBatteryInEnduranceMode != _isEndurancemodeON) || bReportAlways)
                    {
                        _isEndurancemodeON = bIsBatteryInEnduranceMode;
                        _deviceManager.FireSendMessage("response:EnduranceModeStarted:" + (bIsBatteryInEnduranceMode ? "true" : "false"));
                        logger?.WriteLine("GetBatteryLevel : Fire response:EnduranceModeStarted message : " + bIsBatteryInEnduranceMode);
                    }

                    // Example: stored 50 and read 9, so 9 is stored, GetBatteryStatusLevel 9 is
                    // sent, and UpdateBatteryState maps it to the solid-red state.
                    if ((iBatteryLevel != _batteryLevel) || bReportAlways)
                    {
                        logger?.WriteLine("GetBatteryLevel()(720M)  _batteryLevel : " + _batteryLevel);
                        logger?.WriteLine("GetBatteryLevel()(720M)  iBatteryLevel : " + iBatteryLevel);

                        _batteryLevel = iBatteryLevel;

                        string message = "response:GetBatteryLevelStatus:" + _batteryLevel;
                        _deviceManager.FireSendMessage(message);

                        logger?.WriteLine("COMM DLL : Fire response:GetBatteryLevelStatus:" + _batteryLevel);

                        // Runs before the charging flag below is refreshed, so the toast check
                        // sees the previous regular-charging value.
                        UpdateBatteryState(bReportAlways);
                    }

                    if ((bIsCharging != _isBatteryCharging) || bReportAlways)
                    {
                        // On a wireless device a change in charging is not stored. Only a forced
                        // report sends charging false.
                        if (!IsWireless)
                        {
                            _isBatteryCharging = bIsCharging;
                            _deviceManager.FireSendMessage("response:GetBatteryChargingStatus:" + (_isBatteryCharging ? "true" : "false"));
                            logger?.WriteLine("COMM DLL : Fire response:BatteryCharging message. isBatteryCharging: " + _isBatteryCharging);
                        }
                        else if (bReportAlways)
                        {
                            // Forced reports on wireless devices always clear the charging flag,
                            // whatever the device read.
                            _isBatteryCharging = false;
                            _deviceManager.FireSendMessage("response:GetBatteryChargingStatus:false");
                            logger?.WriteLine("COMM DLL : Fire response:BatteryCharging FALSE message. isBatteryCharging: " + _isBatteryCharging);
                        }
                    }
                }
            }

            // Reset on normal completion.
            _batteryLevelCheckInProgress = false;
        }

        public void UpdateBatteryState(bool bReportAlways)
        {
            int batteryState = GetBatteryState();

            // No toast is sent while either charging flag is set, even on a forced report. The
            // flags are read through the manager's detector property, not this instance's fields.
            if ((batteryState != _batteryState || bReportAlways) && !_deviceManager.DeviceConnectionDetector.IsBatteryCharging && !_deviceManager.DeviceConnectionDetector.IsBatteryQCCharging)
            {
                logger?.WriteLine("UpdateBatteryState(720M) : _batteryState = " + _batteryState);

                _batteryState = batteryState;

                _deviceManager.FireSendMessage("response:NotifyBatteryStateToast:" + _batteryState);
            }
        }

        /// <summary>
        /// Example: level 3 or below (including negatives) gives RedFlashing, 4 to 10 gives
        /// RedSolid, and 11 or above gives EndState.
        /// </summary>
        private int GetBatteryState()
        {
            int batteryState;

            // battery 0 - 3 percent (1 red, flashing)
            if (_batteryLevel <= CRITICAL_BATTERY_LEVEL)
            {
                batteryState = (int)Constant.BatteryState.RedFlashing;
            }

            //battery 4 - 10 percent (1 red, solid)
            else if (_batteryLevel > CRITICAL_BATTERY_LEVEL && _batteryLevel <= LOW_BATTERY_LEVEL)
            {
                batteryState = (int)Constant.BatteryState.RedSolid;
            }
            else
            {
                batteryState = (int)Constant.BatteryState.EndState;
            }

            return batteryState;
        }

        private int ReadBatteryLevelFromRegistry(int iBatteryLevel)
        {
            


            try
            {
                // Opens the 64-bit view of HKLM read-only, so the same key is found from a 32-bit
                // process.
                using (RegistryKey regKeyAW = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    string regKeySubKey = @"SOFTWARE\Cyberel\System\AFXCapableDevices\2.1\{C1E1EDFD-A2C4-4D90-A902-37796680B61A}";

                    using (RegistryKey key = regKeyAW.OpenSubKey(regKeySubKey, false))
                    {
                        // A missing subkey makes key null, and a non-DWORD value fails the cast.
                        // Both exceptions are swallowed, so the device-reported level is returned
                        // unchanged.
                        int dwordSet = (int)key.GetValue("BatteryLevel", -1);

                        if(dwordSet != -1)
                            iBatteryLevel = dwordSet;
                    }
                }
            }
            catch(Exception)
            {
            }

            return iBatteryLevel;
        }

        private bool ReadBatteryCriticalFromRegistry(bool bBatteryCritical)
        {
            

            try
            {
                using (RegistryKey regKeyAW = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    string regKeySubKey = @"SOFTWARE\Cyberel\System\AFXCapableDevices\2.1\{C1E1EDFD-A2C4-4D90-A902-37796680B61A}";

                    using (RegistryKey key = regKeyAW.OpenSubKey(regKeySubKey, false))
                    {
                        // Same lookup as the level, but for the BatteryCritical DWORD.
                        int dwordSet = (int)key.GetValue("BatteryCritical", -1);

                        // -1 means the value is absent. Then 1 maps to true and any other value
                        // maps to false.
                        if(dwordSet != -1)
                        {
                            if(dwordSet == 1)
                                bBatteryCritical = true;
                            else
                                bBatteryCritical = false;

                        }
                            
                    }
                }
            }
            catch(Exception)
            {
                
            }

            return bBatteryCritical;
        }

        private bool ReadBatteryChargingFromRegistry(bool bBatteryCharging)
        {
          

            try
            {
                
                using (RegistryKey regKeyAW = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    string regKeySubKey = @"SOFTWARE\Cyberel\System\AFXCapableDevices\2.1\{C1E1EDFD-A2C4-4D90-A902-37796680B61A}";

                    using (RegistryKey key = regKeyAW.OpenSubKey(regKeySubKey, false))
                    {
                        // Same pattern for BatteryCharging: 1 is true, other present values are
                        // false, and an absent value or error keeps the device-reported flag.
                        int dwordSet = (int)key.GetValue("BatteryCharging", -1);

                        if (dwordSet != -1)
                        {
                            if (dwordSet == 1)
                                bBatteryCharging = true;
                            else
                                bBatteryCharging = false;

                        }
                    }
                }
            }
            catch (Exception)
            {

            }

            return bBatteryCharging;
        }

        private void StartMacroEngine()
        {
            // A non-zero handle means the listener is already installed, so repeated calls do
            // nothing.
            if (_deviceHandle == UIntPtr.Zero)
            {
                if(MacroEngine.Initialize())
                {
                    int retryCount = 0;
                    // Polls for the HID interface up to 500 times with a 10 ms sleep, blocking the
                    // caller for up to about 5 seconds. If it is never found, the handle stays
                    // zero and no processor is registered.
                    while (retryCount < 500)
                    {
                        _deviceHandle = MacroEngine.FindHidDeviceHandle(_deviceManager.PVid, _deviceManager.PPid, 0x0041, 0x0041, 0x0001, 0xff00);

                        if (_deviceHandle != UIntPtr.Zero)
                        {
                            // Registers the raw-HID callback that watches for connect and
                            // disconnect reports.
                            _macroProcessor = MacroEngine.GetMacroProcessorForDevice(_deviceHandle, null, this.getKeyActionCallbackHid);
                            break;
                        }
                        ++retryCount;
                        System.Threading.Thread.Sleep(10);
                    }
                }
            }
        }

        private void StopMacroEngine()
        {
            if (_deviceHandle != UIntPtr.Zero)
            {
                MacroEngine.RemoveMacroProcessorForDevice(_deviceHandle);
                // Clearing the handle lets a later StartMacroEngine search for the device again.
                _deviceHandle = UIntPtr.Zero;
            }
        }

        private KeyAction getKeyActionCallbackHid(byte[] hidData, long timeStamp, out ushort makeCode, out ushort flags, out ushort vKey,
                            out uint message, out uint extraInformation)
        {

            makeCode = 0;
            flags = 0;
            vKey = 0;
            message = 0;
            extraInformation = 0;

            // hidData must hold at least 6 bytes. Bytes 1 and 2 select the connection report, and
            // byte 5 equal to 0xCC means connected; any other value means disconnected.
            if (hidData[1] == 0xC0 && hidData[2] == 0x09)
            {
                // Setting IsConnected here goes through the setter, which stops or starts this
                // listener and notifies the manager.
                if (hidData[5] == 0xCC)
                {
                    this.IsConnected = true;
                }
                else
                {
                    this.IsConnected = false;
                }
                logger?.WriteLine("DeviceConnectionDetector Connect/Disconnect : " + hidData[5]);
            }

            // The out values are zeroed and the return is always null, so this callback produces
            // no key action.
            return null;
        }
    }
}
