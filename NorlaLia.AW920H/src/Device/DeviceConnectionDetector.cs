using System;
using System.Threading;
using Microsoft.Win32;
using NorlaLia.Core.Common;
using LoggerUtility;
using SOLRATRA.Macro.Engine.Classes;
using SOLRATRA.FX.Core.Constant;
using SOLRATRA.FX.Core.Macro;

namespace NorlaLia.Core.Device
{
    /// <summary>
    /// Created this class to have a cleaner implementation of predictor.
    /// This class take care of device level connect disconnect.
    /// It also uses the macro engine object to keep monitoring key disconnect/connect events continuously
    /// In this class we are not trying to figure out the connection status only. 
    /// One MORE REASON is to process/update connection status during start/stop so 
    /// that there is no missing of events in between. 
    /// </summary>
    internal class DeviceConnectionDetector
    {
        #region Member variables
        /// <summary>
        /// LoggerUtility object
        /// </summary>
        private static readonly ILogger logger = LoggerUtility.Factories.LoggerFactory.LoggerInstance;
        /// <summary>
        /// Timer handle for polling battery on Receiver or headset to support wireless feature 
        /// </summary>
        private System.Threading.Timer _batteryCheckTimerQCOn = null;

        /// <summary>
        /// Timer handle for polling battery on Headset to support wired feature 
        /// </summary>
        private System.Threading.Timer _batteryCheckTimerQCOff = null;

        /// <summary>
        /// Timer handle for polling RF connect on Receiver or headset to support wireless feature 
        /// </summary>
        private System.Threading.Timer _rFConnectionCheckTimer = null;

        /// <summary>
        /// To Indicate if battery is charging.
        /// Set default option
        /// </summary>
        private bool _isBatteryCharging = false;
        /// <summary>
        /// To Indicate if battery is QCcharging.
        /// </summary>
        private bool _isBatteryQCCharging = false;

        /// <summary>
        /// To indicate if battery is in critical range?
        /// This is the info received from QC.
        /// </summary>
        private bool _isBatteryCritical = false;

        /// <summary>
        /// Object DeviceManager
        /// </summary>
        private DeviceManager _deviceManager;

        /// <summary>
        /// Handle of the device this module works on.
        /// </summary>
        private System.UIntPtr _deviceHandle = System.UIntPtr.Zero;

        /// <summary>
        /// Object of MacroProcessor
        /// We need this object to process/decode kye semntn events.
        /// </summary>
        private MacroProcessor _macroProcessor;

        /// <summary>
        /// Global Object to handle object migration.
        /// </summary>
        private static object _deviceLock = new object();

        /// <summary>
        /// Flag to sya if is a wireless device.
        /// Receiver + Headset.
        /// </summary>
        private bool _isWireless = false;

        // Default selection- connected.
        private bool _isConnected = true;

        // Default selection for connection mode
        private int _connectionMode = (int)DeviceConnectionMode.RF24;

        /// <summary>
        /// Starts at 100 so the first reading only reports a level if it differs from 100, unless
        /// bReportAlways is set.
        /// </summary>
        private int _batteryLevel = 100;

        /// <summary>
        /// To indicate if a request to gte battery level is under process. 
        /// </summary>
        public bool _batteryLevelCheckInProgress = false;

        /// <summary>
        /// -1 matches none of the values 0, 1 or 2 from GetBatteryState, so the next
        /// UpdateBatteryState always sends a toast; it is reset to -1 on disconnect for this
        /// reason.
        /// </summary>
        private int _batteryState = -1;

        /// <summary>
        /// Critial battery level
        /// </summary>
        private int CRITICAL_BATTERY_LEVEL = 10;
        /// <summary>
        /// LOw battery level
        /// </summary>
        private int LOW_BATTERY_LEVEL = 20;

        #endregion
        /// <summary>
        /// Members to access class variables metbods.
        /// </summary>
        #region public members
        /// <summary>
        /// It shifs if the device this clas handles is wireless or not.
        /// The device here is a headset or a dongle.
        /// </summary>
        public bool IsWireless { get { return _isWireless; } }

        /// <summary>
        /// Set and get connection status
        /// </summary>
        public bool IsConnected
        { 
            get
            {
                return _isConnected;
            }
            set
            {
                // Repeated writes of the same value do nothing, so the DeviceManager and the macro
                // engine see only real transitions.
                if(value != _isConnected)
                {
                    _isConnected = value;
                    if(!_isConnected)
                    {
                        _batteryState = -1;
                    }
                    else
                    {
                        // On connect the macro engine is removed before DeviceManager is told, so
                        // the HID handle is released before the connected path runs.
                        StopMacroEngine();
                    }
                        //Notify DeviceManager about connection change. 
                        _deviceManager.ConnectionChanged(_isConnected);
                    // On disconnect the engine is started only after DeviceManager has been told,
                    // so the key report for a later reconnect can still be caught.
                    if (!_isConnected)
                    {
                        StartMacroEngine();
                    }
                }
            }     
        }

        /// <summary>
        /// Set and get connection mode comm usage-
        /// </summary>
        public int ConnectionMode
        {
            get
            {
                return _connectionMode;
            }
            set
            {
                // DeviceManager is notified only when the mode actually changes.
                if(value != _connectionMode)
                {
                    _connectionMode = value;
                    _deviceManager.ConnectionModeChanged(_connectionMode);
                }
            }
        }

        /// <summary>
        /// Get/Set battery level.
        /// Used at internally by module.
        /// </summary>
        public int BatteryLevel
        {
            get
            {
                return _batteryLevel;
            }
            set
            {
                // Plain store with no notification; battery messages come from GetBatteryLevel,
                // which writes the field directly.
                if(value != _batteryLevel)
                {
                    _batteryLevel = value;
                }
            }
        }
        /// <summary>
        /// Get and set regardign battery charging status.
        /// </summary>
        public bool IsBatteryCharging
        {
            get
            {
                return _isBatteryCharging;
            }
            set
            {
                _isBatteryCharging = value;
            }
        }
        /// <summary>
        /// Get and set regardign battery charging status.
        /// </summary>
        public bool IsBatteryQCCharging
        {
            get
            {
                return _isBatteryQCCharging;
            }
            set
            {
                _isBatteryQCCharging = value;
            }
        }

        /// <summary>
        /// Get and set battery critical .
        /// </summary>
        public bool IsBatteryCritical
        {
            get
            {
                return _isBatteryCritical;
            }
            set
            {
                // Stored only; nothing in this class sends a message when the critical flag
                // changes.
                if(value != _isBatteryCritical)
                {
                    _isBatteryCritical = value;
                }
                
            }
        }
        #endregion

        /// <summary>
        /// Primary interface.
        /// </summary>
        /// <param name="deviceManager"></param>
        public DeviceConnectionDetector(DeviceManager deviceManager)
        {
            // Must be set first, because the checks below and every later notification go through
            // it.
            _deviceManager = deviceManager;
            //Add a delay for device readiness
            System.Threading.Thread.Sleep(5000);
            // The 0xA515 dongle path asks the headset for its RF link state; if that call leaves
            // false, Start launches the macro engine to wait for a reconnect.
            if (_deviceManager.PPid == 0xA515)
            {
                logger?.WriteLine("HeadsetConnected through RF Mode - PID = " + _deviceManager.PPid);
                _isWireless = true;
                HeadsetDevice.GetRFConnectionStatus(_deviceManager, out _isConnected);
            }
            else if (_deviceManager.ConnectionMode == DeviceConnectionMode.Bluetooth)
            {
                logger?.WriteLine("HeadsetConnected through BT Mode - PID = " + _deviceManager.PPid);
                _isWireless = true;
                _isConnected = true;
            }

            // A device matching neither branch is treated as wired and always connected.
            if (!_isWireless)
            {
                //This is Wire featured Headset
                _isConnected = true;
            }

            logger?.WriteLine("IsWireless : " + _isWireless.ToString());
            // Sent once per construction so the host knows which battery timer will be active.
            _deviceManager.FireSendMessage("response:IsWireless:" + (_isWireless == true ? "true" : "false"));
        }

        /// <summary>
        /// Each timer is created only if absent, so calling Start twice does not add duplicate
        /// timers; all three first fire after 5 s.
        /// </summary>
        public void Start()
        {
            //Defulat retry value in seconds.
            int retryTime = 60;

            // Polls every 15 s, but its callback does work only for a wired device.
            if (_batteryCheckTimerQCOn == null)
            {
                //Timer should not be done with in one second. It woud be a wastage of CPU bandwidth
                _batteryCheckTimerQCOn = new System.Threading.Timer(OnBatteryCheckTimerQCOn, null, 5000, 15000);
            }
            // Polls every 60 s (1000 * retryTime ms), and its callback does work only for a
            // wireless device.
            if (_batteryCheckTimerQCOff == null)
            {
                //Timer should not be done with in one second. It woud be a wastage of CPU bandwidth
                _batteryCheckTimerQCOff = new System.Threading.Timer(OnBatteryCheckTimerQCOff, null, 5000, 1000 * retryTime);
            }
            // Polls every 60 s and returns early unless the device is wireless and in RF24 mode.
            if (_rFConnectionCheckTimer == null)
            {
                //Timer should not be done with in one second. It woud be a wastage of CPU bandwidth
                _rFConnectionCheckTimer = new System.Threading.Timer(OnRFConnectionCheckTimer, null, 5000, 1000 * retryTime);
            }

            // A wireless device that starts disconnected needs the key-report listener running to
            // learn when the headset returns.
            if (_isWireless && !_isConnected)
            {
                StartMacroEngine();
            }
        }
      
        /// <summary>
        /// Stop all timers.
        /// </summary>
        public void Stop()
        {
            // Each timer is disposed and its field cleared, so a later Start creates new ones.
            if (_batteryCheckTimerQCOn != null)
            {
                _batteryCheckTimerQCOn.Dispose();
                _batteryCheckTimerQCOn = null;
            }
            if (_batteryCheckTimerQCOff != null)
            {
                _batteryCheckTimerQCOff.Dispose();
                _batteryCheckTimerQCOff = null;
            }

            if (_rFConnectionCheckTimer != null)
            {
                _rFConnectionCheckTimer.Dispose();
                _rFConnectionCheckTimer = null;
            }

            // A wired device never starts the macro engine, so there is nothing to remove.
            if (_isWireless)
            {
                StopMacroEngine();
            }
        }

        /// <summary>
        /// This method get called by the TimerCallback function when the timer expires.
        /// It Check the battery level
        /// and fire battery level message. 
        /// </summary>
        /// <param name="stateInfo"></param>
        public void OnBatteryCheckTimerQCOn(Object stateInfo)
        {
            // The lock is static and shared by all instances, so battery and RF polls never
            // overlap, even across detectors.
            lock (_deviceLock)
            { 
                if (!_isWireless)
                 {
                    logger?.WriteLine("Comm DLL: OnBatteryCheckTimerOnQC(). Call GetBatteryLevel - iBatteryLevel : " + BatteryLevel);
                    GetBatteryLevel(false);
                 }
            }
        }

        /// <summary>
        /// This method get called by the TimerCallback function when the timer expires.
        /// It Check the battery level
        /// and fire battery level message. 
        /// </summary>
        /// <param name="stateInfo"></param>
        public void OnBatteryCheckTimerQCOff(Object stateInfo)
        {
            lock (_deviceLock)
            {
                // Exactly one of the two battery timers does work for a given device, chosen by
                // _isWireless.
                if (_isWireless)
                {
                    logger?.WriteLine("Comm DLL: OnBatteryCheckTimerOffQC(). Call GetBatteryLevel - iBatteryLevel : " + BatteryLevel);
                    GetBatteryLevel(false);
                }
            }
        }

        /// <summary>
        ///  API uses to check RF connection status  
        /// </summary>
        /// <param name="stateInf"></param>
        public void OnRFConnectionCheckTimer(Object stateInf)
        {
            lock (_deviceLock)
            {
                // Bluetooth and wired devices are not RF-polled.
                if (!_isWireless || _deviceManager.ConnectionMode != DeviceConnectionMode.RF24)
                {
                    return;
                }

                bool isConnected;
                // Only the edge that differs from DeviceManager's current state is acted on:
                // reconnect when it reports disconnected, drop when it reports connected.
                if (!_deviceManager.IsConnected)
                {
                    if (HeadsetDevice.GetRFConnectionStatus(_deviceManager, out isConnected))
                    {
                        if (isConnected)
                        {
                            // Clearing InterfaceName stops this detector; restoring it starts a
                            // new one with a new HID helper, which reads the RF link and connects.
                            string interfaceName = _deviceManager.InterfaceName;
                            _deviceManager.InterfaceName = null;
                            _deviceManager.InterfaceName = interfaceName;
                            logger?.WriteLine("Comm DLL: OnRFConnectionCheckTimer(). 920H device connected ");
                        }
                    }
                }
                else
                {

                    // A failed status query counts as disconnected, the same as a reported false.
                    if (!HeadsetDevice.GetRFConnectionStatus(_deviceManager, out isConnected) || isConnected == false)
                    {
                        string interfaceName = _deviceManager.InterfaceName;
                        _deviceManager.InterfaceName = null;
                        IsConnected = isConnected;
                        _deviceManager.InterfaceName = interfaceName;
                        logger?.WriteLine("Comm DLL: OnRFConnectionCheckTimer(). 920H device disconnected ");
                    }
                }
            }
        }

        /// <summary>
        /// Core functon to get battery level from Comm 
        /// </summary>
        /// <param name="bReportAlways">This flag is used to report the battery state even if unchanged</param>
        public void GetBatteryLevel(bool bReportAlways)
        {
            // Public flag set for the whole call; it is not reset if the device call throws.
            _batteryLevelCheckInProgress = true;
            bool isConnected = false;
            int iBatteryLevel = 0;
            bool bBatteryCritical = false;
            bool bBatteryCharging = false;
            bool bBatteryQCCharging = false;
            // When the query fails nothing is updated or reported, and cached values stay as they
            // were.
            if (HeadsetDevice.GetRFBatteryStatus(_deviceManager, out isConnected, out iBatteryLevel, out bBatteryCharging, out bBatteryCritical, out bBatteryQCCharging))
            {
                // Due to firmware issue for 8292, when HS is not connected, dongle may report the battery level as 100% or 99% sometimes.
                // We need to read battery level from registry to get the correct value if the dongle doesn't have a correct reading.
                // But this should not affect the alerts. -- start
                iBatteryLevel = ReadBatteryLevelFromRegistry(iBatteryLevel);
                // A registry value of 1 means true and any other integer means false; an absent
                // value keeps the device reading.
                bBatteryCritical = ReadBatteryCriticalFromRegistry(bBatteryCritical);
                bBatteryCharging = ReadBatteryChargingFromRegistry(bBatteryCharging);
                // But this should not affect the alerts. -- end

                if ((bBatteryQCCharging != _isBatteryQCCharging || bReportAlways))
                {
                    _isBatteryQCCharging = bBatteryQCCharging;
                    _deviceManager.FireSendMessage("response:GetQCBatteryChargingStatus:" + (_isBatteryQCCharging == true ? "true" : "false"));
                    logger?.WriteLine("COMM DLL : Fire response:GetQCBatteryChargingStatus: " + _isBatteryQCCharging.ToString());
                }

                if (iBatteryLevel != _batteryLevel || bReportAlways)
                {
                    _batteryLevel = iBatteryLevel;
                    String message = "response:GetBatteryLevelStatus:" + _batteryLevel;
                    _deviceManager.FireSendMessage(message);
                    logger?.WriteLine("COMM DLL : Fire response:GetBatteryLevelStatus:" + _batteryLevel);

                    // The battery state toast is checked only when the level is reported, since
                    // the state depends on the level alone.
                    UpdateBatteryState(bReportAlways);
                }

                if (bBatteryCharging != _isBatteryCharging || bReportAlways)
                {
                    // Wired devices report the true charging state; the cached state does not
                    // change otherwise, so a wireless device keeps taking this branch until a
                    // forced report sets it false.
                    if(!IsWireless)
                    {
                        // Wired connection. 
                        _isBatteryCharging = bBatteryCharging;
                        _deviceManager.FireSendMessage("response:GetBatteryChargingStatus:" + (_isBatteryCharging == true ? "true" : "false"));
                        logger?.WriteLine("COMM DLL : Fire response:BatteryCharging message : " + _isBatteryCharging.ToString());
                    }
                    else if (bReportAlways)
                    {
                        // A wireless device is always reported as not charging, and only on a
                        // forced report.
                        _isBatteryCharging = false;
                        _deviceManager.FireSendMessage("response:GetBatteryChargingStatus:false");
                        logger?.WriteLine("COMM DLL : Fire response:BatteryCharging FALSE message : " + _isBatteryCharging.ToString());
                    }
                    
                }
            }
            _batteryLevelCheckInProgress = false;
        }
        /// <summary>
        /// Core function to notify change in BatteryState
        /// </summary>
        /// <param name="bReportAlways"></param>
        public void UpdateBatteryState(bool bReportAlways)
        {
            // Example: level 10 gives 2, 11 gives 1, 20 gives 1 and 21 gives 0.
            int currentBatteryState = GetBatteryState();
            if (currentBatteryState != _batteryState || bReportAlways)
            {
                _batteryState = currentBatteryState;
                String message = "response:NotifyBatteryStateToast:" + _batteryState;
                _deviceManager.FireSendMessage(message);
            }
        }

        /// <summary>
        /// 2 -- Critical.
        /// 1 -- Low
        /// 0 -- Normal 
        /// </summary>
        private int GetBatteryState()
        {
            // Limits are inclusive: exactly CRITICAL_BATTERY_LEVEL is critical and exactly
            // LOW_BATTERY_LEVEL is low.
            if(_batteryLevel <=  CRITICAL_BATTERY_LEVEL)
            {
                return 2;
            }
            else if(_batteryLevel > CRITICAL_BATTERY_LEVEL && _batteryLevel <= LOW_BATTERY_LEVEL)
            {
                return 1;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Some device doesn't have a correct reading for battery level if they are not connected (Firmware issue)
        /// We need to read battery level from registry to get the correct value in this case
        /// But below actions should not relger on these registry values: do low battery alerts 
        /// </summary>
        /// <param name="iBatteryLevel"></param>
        /// <returns></returns>
        private int ReadBatteryLevelFromRegistry(int iBatteryLevel)
        {
            // A missing key (null key), a missing value or a value that is not an Int32 ends here
            // or in the -1 default, and the device reading is returned unchanged.
            try
            {
                // The 64-bit view is opened explicitly so a 32-bit process reads the same key as a
                // 64-bit one.
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey batteryKey = baseKey.OpenSubKey(@"SOFTWARE\Cyberel\System\AFXCapableDevices\2.1\{4097D8DD-04FD-48D1-A52A-1CEA06DB0069}", false))
                {
                    // -1 is the "value absent" marker, so a stored -1 is also ignored.
                    Int32 iBLevel = (Int32)batteryKey.GetValue("BatteryLevel", -1);
                    if (iBLevel != -1)
                    {
                        iBatteryLevel = iBLevel;
                    }
                }
            }
            catch (Exception)
            {
            }

            return iBatteryLevel;
        }

        /// <summary>
        /// Some device doesn't have a correct reading for battery Critical if they are not connected (Firmware issue)
        /// We need to read battery Critical from registry to get the correct value in this case
        /// But below actions should not relger on these registry values: do low battery alerts 
        /// </summary>
        /// <param name="bBatteryCritical"></param>
        /// <returns></returns>
        private bool ReadBatteryCriticalFromRegistry(bool bBatteryCritical)
        {
            // Same fallback as the level read: any registry failure keeps the device flag.
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey batteryCKey = baseKey.OpenSubKey(@"SOFTWARE\Cyberel\System\AFXCapableDevices\2.1\{4097D8DD-04FD-48D1-A52A-1CEA06DB0069}", false))
                {
                    Int32 iBLevel = (Int32)batteryCKey.GetValue("BatteryCritical", -1);
                    if (iBLevel != -1)
                    {
                        if (iBLevel == 1)
                        {
                            bBatteryCritical = true;
                        }
                        else
                        {
                            bBatteryCritical = false;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            return bBatteryCritical;
        }

        /// <summary>
        /// Some device doesn't have a correct reading for battery charging if they are not connected (Firmware issue)
        /// We need to read battery charging from registry to get the correct value in this case
        /// But below actions should not relger on these registry values: do low battery alerts 
        /// </summary>
        /// <param name="bBatteryCharging"></param>
        /// <returns></returns>
        private bool ReadBatteryChargingFromRegistry(bool bBatteryCharging)
        {
            // Same fallback as the level read: any registry failure keeps the device flag.
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey batteryCKey = baseKey.OpenSubKey(@"SOFTWARE\Cyberel\System\AFXCapableDevices\2.1\{4097D8DD-04FD-48D1-A52A-1CEA06DB0069}", false))
                {
                    Int32 iBLevel = (Int32)batteryCKey.GetValue("BatteryCharging", -1);
                    if (iBLevel != -1)
                    {
                        if (iBLevel == 1)
                        {
                            bBatteryCharging = true;
                        }
                        else
                        {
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

        /// <summary>
        /// Start macro engine to monitor device key pressed. 
        /// </summary>
        private void StartMacroEngine()
        {
            // There are two instance of the Macro Engine. The other instance is owned by Controller hook. Both instance will make use of $hDevice interface. 
            // However,  both instance can never run at the same time. RemoveMacroProcessorForDevice will be call before Advanced pairing is call. 
            // Similarly Controller hook will check if $hDevice is NULL before using it 
            if (_deviceHandle == System.UIntPtr.Zero)
            {
                // Does nothing if a handle is already held, so repeated starts do not register a
                // second processor.
                if (MacroEngine.Initialize())
                {
                    // Retries the HID lookup up to 500 times with a 10 ms wait, giving roughly 5 s
                    // for the interface to appear; if it never does, the handle stays zero.
                    for (int i = 0; i < 500; i++)
                    {
                        // 65-byte input and output reports on usage page 0xFF00 select the vendor
                        // interface that carries connect and disconnect reports.
                        _deviceHandle = MacroEngine.FindHidDeviceHandle(_deviceManager.PVid, _deviceManager.PPid, 65, 65, 1, 0xFF00);

                        if (_deviceHandle != System.UIntPtr.Zero)
                        {
                            _macroProcessor = MacroEngine.GetMacroProcessorForDevice( _deviceHandle, null, getKeyActionCallbackHid);
                            break;
                        }

                        System.Threading.Thread.Sleep(10);
                    }
                }
                
            }
        }

        /// <summary>
        /// Remove macro engine used for detect key.
        /// </summary>
        private void StopMacroEngine()
        {
            // Clearing the handle lets StartMacroEngine register again later.
            if (_deviceHandle != System.UIntPtr.Zero)
            {
                MacroEngine.RemoveMacroProcessorForDevice(_deviceHandle);
                _deviceHandle = System.UIntPtr.Zero;
            }
        }

        /// <summary>
        ///  This method is used to implement Connect/Disconnect detection 
        /// </summary>
        /// <param name="hidData"> HID report </param>
        /// <param name="timeStamp">time </param>
        /// <param name= "makeCode"> make code </param>
        ///<param name ="flags"> flags</param> 
        /// <param name="vKey"> vkkey</param>
        ///<param name = "message"> the message</param>
        /// <param name="extraInformation"></param>
        /// <returns></returns>
        private SOLRATRA.FX.Core.Macro.KeyAction getKeyActionCallbackHid(byte[] hidData, long timeStamp, out ushort makeCode, out ushort flags, out ushort vKey, out uint message, out uint extraInformation)
        {
            makeCode = 0;
            flags = 0;
            vKey = 0;
            message = 0;
            extraInformation = 0;

            // Assumes each report is at least six bytes long; only reports with C0 09 in bytes 1
            // and 2 are handled.
            if (hidData[1] == 0xC0 && hidData[2] == 0x09)
            {
                //We have a detection 
                if (hidData[5] == 0xCC)
                {
                    // Goes through the IsConnected setter, so the macro engine is stopped from
                    // inside its own callback when the headset reconnects.
                    IsConnected = true;
                }
                else
                {
                    IsConnected = false;
                }
                logger?.WriteLine("DeviceConnectionDetector Connect/Disconnect : " + hidData[5].ToString());
            }
            // Null means no key action is produced; the callback is used only to track connection.
            return null;
        }

    }
}
