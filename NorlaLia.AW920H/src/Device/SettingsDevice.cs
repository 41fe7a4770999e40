/*
 * Connects to a wireless headset's HID interface and answers "cmd:" text messages with "response:"
 * messages sent through the DeviceManager. Start reads device info and firmware versions, hooks a
 * macro processor for incoming HID reports and starts the metadata downloader; Stop releases both,
 * and Start and Stop run under a lock on the instance. HID reports update the connection,
 * battery-level and charging state held by the DeviceConnectionDetector. A firmware update runs as
 * a chain: cmd:CheckForUpdate fetches metadata, and cmd:UpdateFirmware downloads the package. The
 * package is then unzipped and its updater launched, and progress comes back through the
 * downloader and updater events.
 */
using SOLRATRA.FX.Core.Constant;
using SOLRATRA.FX.Core.Macro;
using SOLRATRA.Macro.Engine.Classes;
using NorlaLia.Core.Common;
using NorlaLia_Common;
using LoggerUtility;
using LoggerUtility.Factories;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Threading;

namespace NorlaLia.Core.Device
{
    class SettingsDevice
    {
        private static readonly ILogger logger = LoggerFactory.LoggerInstance;

        private DeviceManager _deviceManager;
        /// <summary>
        /// Filled by Start through HeadsetDevice.GetDeviceInformation; the firmware version strings
        /// and the SKU colour message are all built from it.
        /// </summary>
        private HeadsetDevice.HeadsetDeviceInfo _HeadsetDeviceInfo;
        /// <summary>
        /// Enqueue delegate returned when this instance registers its duplicate-finder and
        /// processor callbacks with the DeviceManager's synchronized queue.
        /// </summary>
        private Action<Dictionary<string, object>> _settingsQueuer;
        private DeviceMetaDataDownloader _deviceMetaDataDownloader;
        /// <summary>
        /// Last metadata parsed by onDownloadMetaDataCompleteEvent; it stays null until a check
        /// succeeds, and both update commands do nothing while it is null.
        /// </summary>
        private DeviceUpdateMetaData _deviceUpdateMetaData;
        private MacroProcessor _macroProcessor;
        /// <summary>
        /// UIntPtr.Zero means no HID interface was found or Stop has run; Stop removes the macro
        /// processor only when this is non-zero.
        /// </summary>
        private UIntPtr _deviceHandle;
        /// <summary>
        /// While true, connect/disconnect reports from the HID callback are not applied, so the
        /// device is not marked disconnected while it is being flashed. Start and
        /// cmd:UpdateFirmwareDone clear it.
        /// </summary>
        private bool _isUpdateInProgress;
        private string _currentFirmwareVersion = "0.0.0.0";
        private string _currentWirelessDeviceFirmwareVersion = "0.0.0.0";

        internal string CurrentFirmwareVersion
        {
            get { return _currentFirmwareVersion; }
        }

        internal string CurrentWirelessDeviceFirmwareVersion
        {
            get { return _currentWirelessDeviceFirmwareVersion; }
        }

        /// <summary>
        /// Read by MacroManager.GetMacroCapabilites: true lets the metadata's repetition flags
        /// through unchanged.
        /// </summary>
        internal bool IsRepetitionSupported
        {
            get { return true; }
        }

        /// <summary>
        /// Copied into MacroCapabilities.RepetitionCaps.RepeatXNumberOfTimes by MacroManager.
        /// </summary>
        internal bool IsRepeatXNumberOfTimesSupported
        {
            get { return false; }
        }

        /// <summary>
        /// Subscribes to the firmware updater's events on the updater type itself, so status from
        /// every device's update reaches this instance; the handlers filter by interface name. The
        /// updater is initialized each time an instance is built.
        /// </summary>
        public SettingsDevice(DeviceManager deviceManager)
        {
            _deviceManager = deviceManager;
            _settingsQueuer = _deviceManager.SynchronizedQueue.RegisterCallBack<Dictionary<string, object>>(settingsDuplicateEntryFinderCallBack, settingsEntryProcessorCallBack);
            SnowMouseFirmwareUpdater.SnowMouseFirmwareUpdaterStatusEvent += onMouseFirmwareUpdaterStatusEvent;
            SnowMouseFirmwareUpdater.SnowMouseFirmwareUpdaterProgressEvent += onMouseFirmwareUpdaterProgressEvent;
            SnowMouseFirmwareUpdater.Initialize();
        }

        private bool settingsDuplicateEntryFinderCallBack(Dictionary<string, object> settings, Dictionary<string, object>[] settingsToCompareArray, IEnumerable<object> allValues)
        {
            return true;
        }

        private void settingsEntryProcessorCallBack(Dictionary<string, object> settings)
        {
        }

        public void UpdateSettings(IDictionary<string, string> settings)
        {
        }

        public void Start()
        {
            // Serializes Start against Stop and against the metadata assignment in
            // onDownloadMetaDataCompleteEvent.
            lock (this)
            {
                _isUpdateInProgress = false;
                HeadsetDevice.GetDeviceInformation(_deviceManager, out _HeadsetDeviceInfo);
                // Must follow GetDeviceInformation, because the version strings are read from the
                // structure it fills.
                parseFirmwareVersion();

                if (MacroEngine.Initialize())
                {
                    int attempt = 0;
                    // Polls for the HID interface up to 500 times with a 10 ms sleep, about five
                    // seconds in all. If it is never found, the handle stays zero and no macro
                    // processor is attached, but the downloader still starts.
                    while (attempt < 500)
                    {
                        _deviceHandle = MacroEngine.FindHidDeviceHandle(_deviceManager.PVid, _deviceManager.PPid, 0x3E, 0x3E, 0x01, 0xFF00);
                        if (_deviceHandle != UIntPtr.Zero)
                        {
                            // The macro processor calls getKeyActionCallbackHid for each HID
                            // report from this interface.
                            _macroProcessor = MacroEngine.GetMacroProcessorForDevice(_deviceHandle, null, new MacroProcessor.GetKeyActionCallbackHid(getKeyActionCallbackHid));
                            break;
                        }
                        attempt++;
                        Thread.Sleep(10);
                    }
                }

                // The downloader is built for this device's VID/PID with a release and a test base
                // location; CheckForUpdate and UpdateFirmware do nothing until this runs.
                _deviceMetaDataDownloader = new DeviceMetaDataDownloader(_deviceManager.PVid, _deviceManager.PPid, "https://firmware-release.example/firmwares/", "https://firmware-test.example/firmwares/");
                _deviceMetaDataDownloader.DownloadMetaDataCompleteEvent += onDownloadMetaDataCompleteEvent;
                _deviceMetaDataDownloader.DownloadFileProgressEvent += onDownloadFileProgressEvent;
                _deviceMetaDataDownloader.DownloadFileCompleteEvent += onDownloadFileCompleteEvent;
                _deviceMetaDataDownloader.Start();
                // Pushes the SKU colour right away, so the caller gets it without sending
                // cmd:GetDeviceColor.
                sendSkuColorMessage();
            }
        }

        /// <summary>
        /// Safe to call more than once, because each resource is nulled or zeroed after release.
        /// After Stop, cmd:CheckForUpdate and the update commands are ignored.
        /// </summary>
        public void Stop()
        {
            lock (this)
            {
                if (_deviceHandle != UIntPtr.Zero)
                {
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
        /// Reads HID reports and never produces a key action; all the work is side effects on the
        /// connection detector. An exception from a short array is caught and logged.
        /// </summary>
        private KeyAction getKeyActionCallbackHid(byte[] hidData, long timeStamp, out ushort makeCode, out ushort flags, out ushort vKey, out uint message, out uint extraInformation)
        {
            KeyAction keyAction = null;
            makeCode = 0;
            flags = 0;
            vKey = 0;
            message = 0;
            extraInformation = 0;

            try
            {
                // Bytes 1–2 equal to 0xC0 0x09 select a connection report; byte 5 equal to 0xCC
                // means connected, and any other value means disconnected.
                if (hidData[1] == 0xC0 && hidData[2] == 0x09)
                {
                    if (!_isUpdateInProgress)
                    {
                        _deviceManager.DeviceConnectionDetector.IsConnected = hidData[5] == 0xCC;
                    }
                    logger?.WriteLine("Setting Connect/Disconnect : " + hidData[5].ToString());
                }
                else if (hidData[1] == 0xC0 && hidData[2] == 0x0A && !_deviceManager.DeviceConnectionDetector._batteryLevelCheckInProgress)
                {
                    // Byte 11 is the starting level. Byte 6 caps it when byte 6 is 10 or less, and
                    // byte 8 equal to 1 restores byte 11. For example, bytes 11=80, 6=5, 8=0 give
                    // 5, while the same bytes with 8=1 give 80.
                    logger?.WriteLine("FW Event for BatteryLevel Received : Update battery level");
                    int batteryLevel = hidData[11];
                    bool isCharging = false;

                    if (hidData[11] == 0)
                    {
                        logger?.WriteLine("getKeyActionCallbackHid hidData = " + ArrayExtention.ByteArrayToHexString(hidData));
                    }

                    if (hidData[6] <= 10 && batteryLevel > hidData[6])
                    {
                        batteryLevel = hidData[6];
                    }

                    if (hidData[7] == 1)
                    {
                        isCharging = true;
                    }

                    if (hidData[8] == 1)
                    {
                        batteryLevel = hidData[11];
                    }

                    // Only a changed level on a wireless connection is pushed to the caller. On a
                    // wired connection the detector's stored level is not updated.
                    if (batteryLevel != _deviceManager.DeviceConnectionDetector.BatteryLevel && _deviceManager.DeviceConnectionDetector.IsWireless)
                    {
                        _deviceManager.DeviceConnectionDetector.BatteryLevel = batteryLevel;
                        logger?.WriteLine("FW EVENT BatteryLevel : " + _deviceManager.DeviceConnectionDetector.BatteryLevel.ToString());
                        string batteryMessage = "response:GetBatteryLevelStatus:" + _deviceManager.DeviceConnectionDetector.BatteryLevel;
                        _deviceManager.FireSendMessage(batteryMessage);
                        logger?.WriteLine("FW EVENT COMM DLL : Fire response:GetBatteryLevelStatus:" + _deviceManager.DeviceConnectionDetector.BatteryLevel);
                        _deviceManager.DeviceConnectionDetector.UpdateBatteryState(true);
                    }

                    // The charging flag is always stored when it changes, but the charging message
                    // is sent only when the connection is not wireless.
                    if (isCharging != _deviceManager.DeviceConnectionDetector.IsBatteryCharging)
                    {
                        _deviceManager.DeviceConnectionDetector.IsBatteryCharging = isCharging;
                        if (!_deviceManager.DeviceConnectionDetector.IsWireless)
                        {
                            _deviceManager.FireSendMessage("response:GetBatteryChargingStatus:" + (isCharging ? "true" : "false"));
                            logger?.WriteLine("FW EVENT COMM DLL : Fire response:BatteryCharging message : " + isCharging.ToString());
                        }
                    }
                }
            }
            catch (Exception)
            {
                logger?.WriteLine("getKeyActionCallback Hid failed");
            }

            // Always null: this handler consumes reports and does not remap keys.
            return keyAction;
        }

        /// <summary>
        /// Compares the whole message string exactly; an unknown command is ignored without any
        /// reply.
        /// </summary>
        public void ProcessMessage(string message)
        {
            if (message == "cmd:GetDeviceColor")
            {
                sendSkuColorMessage();
            }
            else if (message == "cmd:IsConnectionModeBluetooth")
            {
                _deviceManager.FireSendMessage("response:IsConnectionModeBluetooth:" + (_deviceManager.ConnectionMode == DeviceConnectionMode.Bluetooth ? "true" : "false"));
            }
            else if (message == "cmd:IsWireless")
            {
                _deviceManager.FireSendMessage("response:IsWireless:" + (_deviceManager.DeviceConnectionDetector.IsWireless ? "true" : "false"));
            }
            else if (message == "cmd:GetBatteryLevelStatus")
            {
                logger?.WriteLine("Comm DLL: cmd:GetBatteryLevelStatus Received. Call GetBatteryLevel");
                // The level is not returned here; the detector's own query sends the response
                // later.
                _deviceManager.DeviceConnectionDetector.GetBatteryLevel(true);
            }
            else if (message == "cmd:GetBatteryChargingStatus")
            {
                logger?.WriteLine("Comm DLL: cmd:GetBatteryChargingStatus Received. Call GetBatteryLevel");
                // Charging status uses the same battery query, because one device answer carries
                // both level and charging.
                _deviceManager.DeviceConnectionDetector.GetBatteryLevel(true);
            }
            else if (message == "cmd:FireConfigurationChanged")
            {
                _deviceManager.FireConfigurationChanged(ConfigElement.Settings);
            }
            else if (message == "cmd:GetCurrentFirmwareVersion")
            {
                // Sends both strings in hex form, for example "1.1A", while the update check
                // compares decimal forms.
                _deviceManager.FireSendMessage("response:GetCurrentFirmwareVersion:" + _currentFirmwareVersion);
                _deviceManager.FireSendMessage("response:GetCurrentWirelessDeviceFirmwareVersion:" + _currentWirelessDeviceFirmwareVersion);
            }
            else if (message == "cmd:CheckForUpdate")
            {
                // Results arrive asynchronously in onDownloadMetaDataCompleteEvent, which always
                // ends with response:CheckForUpdateDone.
                if (_deviceMetaDataDownloader != null)
                {
                    _deviceMetaDataDownloader.DownloadMetaData();
                }
            }
            else if (message == "cmd:UpdateFirmware")
            {
                // Needs a prior successful CheckForUpdate. The flag is set before the download so
                // that connection reports during the update are ignored.
                if (_deviceMetaDataDownloader != null && _deviceUpdateMetaData != null)
                {
                    _isUpdateInProgress = true;
                    _deviceMetaDataDownloader.DownloadFile(_deviceUpdateMetaData.BaseURL + _deviceUpdateMetaData.File);
                }
            }
            else if (message == "cmd:UpdateFirmwareWirelessDevice")
            {
                // Downloads the same package URL as cmd:UpdateFirmware; one package serves both
                // targets.
                if (_deviceMetaDataDownloader != null && _deviceUpdateMetaData != null)
                {
                    _isUpdateInProgress = true;
                    _deviceMetaDataDownloader.DownloadFile(_deviceUpdateMetaData.BaseURL + _deviceUpdateMetaData.File);
                }
            }
            else if (message == "cmd:UpdateFirmwareDone")
            {
                // Clears the flag and unmarks the device with true, unlike the error paths, which
                // unmark with false.
                _isUpdateInProgress = false;
                _deviceManager.DeviceRepository.UnmarkDeviceForFirmwareUpdateProcess(_deviceManager, true);
            }
            else if (message == "cmd:ResetDevice")
            {
                HeadsetDevice.ResetDefaults(_deviceManager);
                _deviceManager.FireSendMessage("response:ResetDevice:NoRestartRequired");
            }
        }

        /// <summary>
        /// Formats each byte as uppercase hex, so bytes 0x01 and 0x1A give "1.1A". The wireless
        /// string comes from _fwVerByte0/1 and the main string from the _rfDongleFWVerByte0/1 pair.
        /// </summary>
        private void parseFirmwareVersion()
        {
            _currentWirelessDeviceFirmwareVersion = _HeadsetDeviceInfo._fwVerByte0.ToString("X") + "." + _HeadsetDeviceInfo._fwVerByte1.ToString("X");
            _currentFirmwareVersion = _HeadsetDeviceInfo._rfDongleFWVerByte0.ToString("X") + "." + _HeadsetDeviceInfo._rfDongleFWVerByte1.ToString("X");
        }

        /// <summary>
        /// Only data with HTTP 200 is parsed. Any exception, including a Version string with no
        /// '.', is swallowed, and CheckForUpdateDone is still sent.
        /// </summary>
        private void onDownloadMetaDataCompleteEvent(object sender, byte[] data, string errorString, HttpStatusCode httpStatusCode)
        {
            if (data != null && httpStatusCode == HttpStatusCode.OK)
            {
                try
                {
                    DeviceUpdateMetaData updateMetaData = JsonConvert.DeserializeObject<DeviceUpdateMetaData>(Encoding.UTF8.GetString(data));
                    lock (this)
                    {
                        _deviceUpdateMetaData = updateMetaData;
                    }

                    // Current versions are built in decimal from the raw bytes, so bytes 1 and 26
                    // give "1.26".
                    string currentVersion = _HeadsetDeviceInfo._rfDongleFWVerByte0 + "." + _HeadsetDeviceInfo._rfDongleFWVerByte1;

                    string[] versionParts = _deviceUpdateMetaData.Version.Split('.');
                    byte major;
                    // Each metadata part is read as hex so that it matches the decimal form of the
                    // bytes: "1.1A" gives major 1 and minor 26, then "1.26". If a part does not
                    // parse, it becomes 0.
                    byte.TryParse(versionParts[0], NumberStyles.AllowHexSpecifier, null, out major);
                    byte minor;
                    byte.TryParse(versionParts[1], NumberStyles.AllowHexSpecifier, null, out minor);
                    string availableVersion = major + "." + minor;

                    string currentWirelessVersion = _HeadsetDeviceInfo._fwVerByte0 + "." + _HeadsetDeviceInfo._fwVerByte1;
                    string availableWirelessVersion = "0.0";

                    // With no wireless version in the metadata, "0.0" is used for the available
                    // wireless version.
                    if (!string.IsNullOrEmpty(_deviceUpdateMetaData.WirelessDeviceVersion))
                    {
                        string[] wirelessVersionParts = _deviceUpdateMetaData.WirelessDeviceVersion.Split('.');
                        byte wirelessMajor;
                        byte.TryParse(wirelessVersionParts[0], NumberStyles.AllowHexSpecifier, null, out wirelessMajor);
                        byte wirelessMinor;
                        byte.TryParse(wirelessVersionParts[1], NumberStyles.AllowHexSpecifier, null, out wirelessMinor);
                        availableWirelessVersion = wirelessMajor + "." + wirelessMinor;
                    }

                    // The string check only filters out the case where nothing differs.
                    // System.Version then compares the parts as numbers, so "1.30" is newer than
                    // "1.26", and an older metadata version sends nothing.
                    if (currentVersion != availableVersion || currentWirelessVersion != availableWirelessVersion)
                    {
                        // A dongle version of "0.0" (both bytes zero) skips the main-firmware
                        // offer.
                        if (currentVersion != "0.0")
                        {
                            Version newVersion = new Version(availableVersion);
                            Version oldVersion = new Version(currentVersion);
                            if (newVersion > oldVersion)
                            {
                                _deviceManager.FireSendMessage("response:NewFirmwareVersion:" + newVersion);
                            }
                        }

                        // When the dongle reads as 0.0, the package's main version is compared
                        // against the wireless device's version instead. Otherwise the wireless
                        // version from the metadata is used.
                        if (currentWirelessVersion != "0.0")
                        {
                            Version newWirelessVersion = new Version(availableWirelessVersion);
                            Version newDongleVersion = new Version(availableVersion);
                            Version oldWirelessVersion = new Version(currentWirelessVersion);

                            if (currentVersion != "0.0" && newWirelessVersion > oldWirelessVersion)
                            {
                                _deviceManager.FireSendMessage("response:NewWirelessDeviceFirmwareVersion:" + newWirelessVersion);
                            }

                            if (currentVersion == "0.0" && newDongleVersion > oldWirelessVersion)
                            {
                                _deviceManager.FireSendMessage("response:NewWirelessDeviceFirmwareVersion:" + newDongleVersion);
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
            }

            // Sent on every path, including failed downloads and parse errors, so the caller can
            // always finish its check.
            _deviceManager.FireSendMessage("response:CheckForUpdateDone");
        }

        private void onDownloadFileProgressEvent(object sender, int progressPercentage)
        {
            _deviceManager.FireSendMessage("response:UpdateFirmware:FileDownloadProgress:" + progressPercentage);
        }

        /// <summary>
        /// A non-200 status is reported as its numeric code, for example 404. With no interface
        /// name, the update does not start and no message is sent.
        /// </summary>
        private void onDownloadFileCompleteEvent(object sender, string localDownloadFilePath, HttpStatusCode httpStatusCode)
        {
            if (httpStatusCode != HttpStatusCode.OK)
            {
                _deviceManager.FireSendMessage("response:UpdateFirmware:FileDownloadError:" + (int)httpStatusCode);
                return;
            }

            if (_deviceManager.InterfaceName != null)
            {
                startUpdateProcess(localDownloadFilePath);
            }
        }

        /// <summary>
        /// Extracts into a fresh random temp folder and runs the first .exe found there, passing a
        /// device type and the interface name. Each failure unmarks the device and sends a distinct
        /// numeric UpdateError code. On success, further progress arrives through the updater
        /// events.
        /// </summary>
        private void startUpdateProcess(string localDownloadFilePath)
        {
            string extractPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            // Extraction progress is reported only as 10 before the unzip and 100 after it.
            _deviceManager.FireSendMessage("response:UpdateFirmware:FileExtractProgress:" + 10);

            try
            {
                ZipFile.ExtractToDirectory(localDownloadFilePath, extractPath);
                _deviceManager.FireSendMessage("response:UpdateFirmware:FileExtractProgress:" + 100);
            }
            catch (Exception ex)
            {
                _deviceManager.FireSendMessage("response:UpdateFirmware:FileExtractError:" + ex.HResult);
                return;
            }

            // The device lock is held only while the updater is located and launched; the finally
            // block releases it on every path, including the early returns.
            HeadsetDevice.LockDevice();
            try
            {
                // GetFiles searches only the top level of the extracted folder. If several .exe
                // files are found, only the first one returned is used.
                string[] updaterFiles = Directory.GetFiles(extractPath, "*.exe");
                if (updaterFiles != null && updaterFiles.Length != 0)
                {
                    string updaterPath = updaterFiles[0];
                    string deviceType = "";

                    // Marked before the device type is checked, so each error path below has to
                    // unmark again.
                    _deviceManager.DeviceRepository.MarkDeviceForFirmwareUpdateProcess(_deviceManager);

                    // Only this exact model string maps to a device type; any other model ends
                    // with UpdateError 7.
                    if (_deviceManager.Model == "0xA515_CYRODEXDongle")
                    {
                        deviceType = "920H";
                    }

                    if (string.IsNullOrEmpty(deviceType))
                    {
                        _deviceManager.DeviceRepository.UnmarkDeviceForFirmwareUpdateProcess(_deviceManager, false);
                        _deviceManager.FireSendMessage("response:UpdateFirmware:UpdateError:" + 7);
                        return;
                    }

                    // A false return from the launch is reported as UpdateError 5. A true return
                    // only means the updater started, not that flashing succeeded.
                    if (!SnowMouseFirmwareUpdater.StartUpdater(updaterPath, extractPath, deviceType, _deviceManager.InterfaceName))
                    {
                        _deviceManager.DeviceRepository.UnmarkDeviceForFirmwareUpdateProcess(_deviceManager, false);
                        _deviceManager.FireSendMessage("response:UpdateFirmware:UpdateError:" + 5);
                        return;
                    }
                }
                else
                {
                    // A package with no .exe at its top level is reported as UpdateError 6.
                    _deviceManager.DeviceRepository.UnmarkDeviceForFirmwareUpdateProcess(_deviceManager, false);
                    _deviceManager.FireSendMessage("response:UpdateFirmware:UpdateError:" + 6);
                }
            }
            finally
            {
                HeadsetDevice.UnLockDevice();
            }
        }

        /// <summary>
        /// InProgress is sent as progress 0, and Success as UpdateDone without unmarking, which
        /// waits for cmd:UpdateFirmwareDone. Any other status is sent as its integer value and
        /// unmarks the device with false.
        /// </summary>
        private void onMouseFirmwareUpdaterStatusEvent(SnowMouseFirmwareUpdaterStatus status, string interfaceName)
        {
            if (interfaceName == _deviceManager.InterfaceName)
            {
                if (status == SnowMouseFirmwareUpdaterStatus.InProgress)
                {
                    _deviceManager.FireSendMessage("response:UpdateFirmware:UpdateProgress:" + 0);
                    return;
                }

                if (status == SnowMouseFirmwareUpdaterStatus.Success)
                {
                    _deviceManager.FireSendMessage("response:UpdateFirmware:UpdateDone");
                    return;
                }

                _deviceManager.FireSendMessage("response:UpdateFirmware:UpdateError:" + (int)status);
                _deviceManager.DeviceRepository.UnmarkDeviceForFirmwareUpdateProcess(_deviceManager, false);
            }
        }

        /// <summary>
        /// Forwards the updater's progress number unchanged, for this device's interface only.
        /// </summary>
        private void onMouseFirmwareUpdaterProgressEvent(int progress, string interfaceName)
        {
            if (interfaceName == _deviceManager.InterfaceName)
            {
                _deviceManager.FireSendMessage("response:UpdateFirmware:UpdateProgress:" + progress);
            }
        }

        /// <summary>
        /// Returns null; MacroManager2.GetCustomActions passes this result straight to its caller.
        /// </summary>
        internal IList<CustomAction> GetCustomActions()
        {
            return null;
        }

        /// <summary>
        /// Also called from Start, so it needs _HeadsetDeviceInfo to be filled first.
        /// </summary>
        private void sendSkuColorMessage()
        {
            string colorMessage = "response:GetDeviceColor:" + _HeadsetDeviceInfo._skucolor;
            logger?.WriteLine(colorMessage);
            _deviceManager.FireSendMessage(colorMessage);
        }
    }
}
