/*
 * Represents one registered device to the host through its manager interfaces. The constructor
 * builds the settings, lighting, macro and profile devices, plus a manager object for each
 * interface the registration flags announce. Setting InterfaceName creates the HID helper and the
 * connection detector for that interface. Connection changes then arrive through ConnectionChanged
 * into the IsConnected setter, which starts or stops the shared queue and the four sub-devices,
 * raises Connected or Disconnected and reports to the repository. The sub-devices and managers all
 * receive this instance and share its queue, task factory and HID helper.
 */
using System;
using System.Threading.Tasks;
using NorlaLia.Core.Device;
using NorlaLia.Core.HidHelperUtility;
using NorlaLia.Core.Lighting;
using NorlaLia.Core.Macro;
using NorlaLia.Core.Profile;
using NorlaLia_Common;
using NorlaLia_Metadata.Classes;
using SOLRATRA.FX.Core.Common;
using SOLRATRA.FX.Core.Constant;
using SOLRATRA.FX.Core.Lighting;
using SOLRATRA.FX.Core.Macro;
using SOLRATRA.FX.Core.Settings;
using SOLRATRA.FX.Core.Profile;

namespace NorlaLia.Core.Common
{
    internal class DeviceManager : IDeviceManager2, IDeviceManager, IDeviceManager3
    {
        /// <summary>
        /// Source of Model, VID, PID, Name, DeviceType, layout and SupportedInterfaces. It is built
        /// at field initialization, so the constructor can already test SupportedInterfaces and
        /// read its metadata.
        /// </summary>
        private DeviceRegisterInfo _deviceRegisterInfo = new DeviceRegisterInfo();
        private DeviceMetadata _deviceMetadata;
        private DeviceConnectionMode _connectionMode;
        private SettingsDevice _settingsDevice;
        private LightingDevice _lightingDevice;
        private MacroDevice _macroDevice;
        private ProfileDevice _profileDevice;
        private HidHelper _hidHelper;
        private DeviceConnectionDetector _deviceConnectionDetector;
        private bool _isConnected;
        private string _interfaceName;
        /// <summary>
        /// The scheduler is built with a concurrency level of 1, so work queued through
        /// SynchronizedTaskFactory is meant to run one task at a time.
        /// </summary>
        private TaskFactory _synchronizedTaskFactory = new TaskFactory(
            new LimitedConcurrencyLevelTaskScheduler(1));
        /// <summary>
        /// Started when IsConnected becomes true, and stopped on disconnect and in Release.
        /// </summary>
        private ThreadedQueue _synchronizedQueue = new ThreadedQueue();

        internal DeviceRepository _deviceRepository;
        /// <summary>
        /// Makes FireSendMessage send the new-firmware toast message at most once per connection;
        /// the IsConnected setter resets it on disconnect.
        /// </summary>
        private bool _isNewFirmwareTostNotified = false;
        private ushort _pVid;
        private ushort _pPid;

        public string Model
        {
            get { return _deviceRegisterInfo.Model; }
        }

        public string VID
        {
            get { return _deviceRegisterInfo.VID; }
        }

        public string PID
        {
            get { return _deviceRegisterInfo.PID; }
        }

        public string Name
        {
            get { return _deviceRegisterInfo.Description; }
        }

        public DeviceType DeviceType
        {
            get { return (DeviceType) _deviceRegisterInfo.DeviceType; }
        }

        public KeyboardLayout SupportedKeyboardLayout
        {
            get { return (KeyboardLayout) _deviceRegisterInfo.SupportedKeyboardLayout; }
        }

        public event OnNotificationEvent Connected;
        public event OnNotificationEvent Disconnected;
        public event OnConfigurationChangedEvent ConfigurationChanged;
        public event OnSendMessageEvent SendMessage;

        public int Instance { get; private set; }

        public IMacroModeProvider MacroModeProvider { get; private set; }
        public ILightingManager LightingManager { get; private set; }
        public IMacroManager MacroManager { get; private set; }
        public ISettingsManager SettingsManager { get; private set; }
        public IProfileManager ProfileManager { get; private set; }
        /// <summary>
        /// Returns null in every case, so callers get no firmware upgrade manager from this device.
        /// </summary>
        public IFWUpgradeManager FWUpgradeManager { get => null; }

        public SupportedInterfaces SupportedInterfaces
        {
            get { return (SupportedInterfaces) _deviceRegisterInfo.SupportedInterfaces; }
        }

        /// <summary>
        /// Delegates to the lighting manager, which exists only when the Lighting flag is set;
        /// without it, the out value stays null and the result is Failure.
        /// </summary>
        public Result GetPredefinedAnimations(out System.Collections.Generic.IList<PredefinedAnimation> animations)
        {
            animations = null;
            if (LightingManager != null)
            {
                return LightingManager.GetPredefinedAnimations(out animations);
            }

            return Result.Failure;
        }

        /// <summary>
        /// Performs no setup and returns Success; the constructor and the InterfaceName setter do
        /// the actual preparation.
        /// </summary>
        public Result Initialize()
        {
            return Result.Success;
        }

        /// <summary>
        /// Leaves IsConnected unchanged and raises no Disconnected event; it only halts background
        /// activity and frees the HID helper.
        /// </summary>
        public Result Release()
        {
            // The detector and the queue stop before the HID helper they use is let go.
            _deviceConnectionDetector?.Stop();
            _synchronizedQueue.Stop();
            if (_hidHelper != null)
            {
                _hidHelper.Dispose();
                _hidHelper = null;
            }

            return Result.Success;
        }

        /// <summary>
        /// Incoming host messages go only to the settings device; nothing happens if it is absent.
        /// </summary>
        public void MessageRecived(string message)
        {
            if (_settingsDevice != null)
            {
                _settingsDevice.ProcessMessage(message);
            }
        }

        public bool ConvertPredefinedAnimation
        {
            // Reads through _deviceMetadata without a null check, so it throws when the
            // registration metadata did not cast to DeviceMetadata.
            get { return _deviceMetadata.DeviceInfo.ConvertPredefinedAnimation; }
        }

        public DeviceConnectionMode ConnectionMode
        {
            get { return _connectionMode; }
            // Only assigns the field; a change raises no event.
            private set
            {
                if (_connectionMode != value)
                {
                    _connectionMode = value;
                }
            }
        }

        internal SettingsDevice SettingsDevice
        {
            get { return _settingsDevice; }
        }

        internal LightingDevice LightingDevice
        {
            get { return _lightingDevice; }
        }

        internal MacroDevice MacroDevice
        {
            get { return _macroDevice; }
        }

        internal ProfileDevice ProfileDevice
        {
            get { return _profileDevice; }
        }

        internal HidHelper HidHelper
        {
            get { return _hidHelper; }
        }

        internal TaskFactory SynchronizedTaskFactory
        {
            get { return _synchronizedTaskFactory; }
        }

        internal ThreadedQueue SynchronizedQueue
        {
            get { return _synchronizedQueue; }
        }

        internal DeviceConnectionDetector DeviceConnectionDetector
        {
            get { return _deviceConnectionDetector; }
        }

        public bool IsConnected
        {
            get { return _isConnected; }
            // On a change to true, the queue starts before the sub-devices, then Connected fires,
            // then "cmd:DeviceConnected" is sent. On a change to false, they stop in the same
            // order, the toast flag resets, Disconnected fires, and "cmd:DeviceDisconnected" is
            // sent.
            private set
            {
                if (_isConnected != value)
                {
                    _isConnected = value;

                    if (_isConnected)
                    {
                        _synchronizedQueue.Start();
                        _settingsDevice.Start();
                        _lightingDevice.Start();
                        _macroDevice.Start();
                        _profileDevice.Start();
                        if (this.Connected != null)
                        {
                            Connected(this);
                        }

                        if (IsConnected)
                        {
                            FireSendMessage("cmd:DeviceConnected");
                        }
                    }
                    else
                    {
                        _synchronizedQueue.Stop();
                        if (_settingsDevice != null)
                        {
                            _settingsDevice.Stop();
                        }

                        if (_lightingDevice != null)
                        {
                            _lightingDevice.Stop();
                        }

                        if (_macroDevice != null)
                        {
                            _macroDevice.Stop();
                        }

                        if (_profileDevice != null)
                        {
                            _profileDevice.Stop();
                        }

                        _isNewFirmwareTostNotified = false;
                        if (this.Disconnected != null)
                        {
                            Disconnected(this);
                        }

                        FireSendMessage("cmd:DeviceDisconnected");
                    }
                }

                // Runs on every assignment, even when the value did not change, so the repository
                // hears each report from the detector.
                _deviceRepository.ConnectionChanged(_isConnected);
            }
        }

        internal string InterfaceName
        {
            get { return _interfaceName; }
            // A repeated value is ignored. A new non-null name replaces the detector and HID
            // helper. Null stops detection, marks the device disconnected and frees the helper.
            set
            {
                if (value != _interfaceName)
                {
                    _interfaceName = value;
                    if (_interfaceName != null)
                    {
                        // Another interface's detector and HID helper are let go first.
                        _deviceConnectionDetector?.Stop();
                        _hidHelper?.Dispose();
                        // The helper is created before the detector, so anything the detector
                        // reads from this manager during construction already refers to the new
                        // helper.
                        _hidHelper = new HidHelper(_interfaceName);
                        _deviceConnectionDetector = new DeviceConnectionDetector(this);
                        // Seeds the connection state from the detector before it starts watching,
                        // so a device that is already attached is reported as connected right
                        // away.
                        IsConnected = this._deviceConnectionDetector.IsConnected;
                        _deviceConnectionDetector.Start();
                    }
                    else
                    {
                        if (_deviceConnectionDetector != null)
                        {
                            _deviceConnectionDetector.Stop();
                        }

                        IsConnected = false;
                        if (_hidHelper != null)
                        {
                            _hidHelper.Dispose();
                            _hidHelper = null;
                        }
                    }
                }
            }
        }

        internal DeviceMetadata MetaData
        {
            get { return _deviceMetadata; }
        }

        /// <summary>
        /// Selects which of the three lighting metadata sets LightingManager reads; the constructor
        /// sets it to 1.
        /// </summary>
        internal int CurrentConfiguration { get; set;}

        internal DeviceRepository DeviceRepository
        {
            get { return _deviceRepository; }
        }

        internal ushort PVid
        {
            get { return _pVid; }
            set { _pVid = value; }
        }

        internal ushort PPid
        {
            get { return _pPid; }
            set { _pPid = value; }
        }

        /// <summary>
        /// The sub-devices are created before the managers, because the managers receive this
        /// instance and work through it. Each optional manager depends on a flag in
        /// SupportedInterfaces; ProfileManager is always created.
        /// </summary>
        internal DeviceManager(DeviceRepository deviceRepository,
                               int instance)
        {
            this._deviceRepository = deviceRepository;
            
            this.CurrentConfiguration = 1;

            this.Instance = instance;

            // Starts as USB; ConnectionModeChanged later switches the mode to RF24 or Bluetooth.
            this.ConnectionMode = DeviceConnectionMode.Usb;

            // The "as" cast yields null when the registration metadata is not a DeviceMetadata,
            // which is why the macro branch reads it with "?.".
            _deviceMetadata = (_deviceRegisterInfo.MeteData) as DeviceMetadata;
            _settingsDevice = new SettingsDevice(this);
            _lightingDevice = new LightingDevice(this);
            _macroDevice = new MacroDevice(this);
            _profileDevice = new ProfileDevice(this);

            if ((SupportedInterfaces & SupportedInterfaces.Lighting) > 0)
            {
                this.LightingManager = new Lighting.LightingManager(this);
            }

            if ((SupportedInterfaces & SupportedInterfaces.Macro) > 0)
            {
                MacroInfo macroInfo = _deviceMetadata?.MacroInfo;

                if (macroInfo != null)
                {
                    // The mode provider exists only when the metadata declares at least one macro
                    // mode, but MacroManager2 is created whenever the Macro flag is set.
                    if (macroInfo.NumberOfModes > 0)
                    {
                        MacroModeProvider = new MacroModeProvider(this);
                    }
                }

                this.MacroManager = new MacroManager2(this);
            }

            if ((SupportedInterfaces & SupportedInterfaces.Settings) > 0)
            {
                this.SettingsManager = new Macro.SettingsManager(this);
            }

            this.ProfileManager = new ProfileManager(this);
        }

        /// <summary>
        /// Forwards every message to SendMessage subscribers. For the two firmware-version
        /// prefixes, it also sends one toast message per connection. Two
        /// "response:NewFirmwareVersion:" messages in one session produce a single
        /// "response:NotifyNewFirmwareToast", sent after the first.
        /// </summary>
        internal void FireSendMessage(string message)
        {
            SendMessage?.Invoke(this, message);

            if (message.StartsWith("response:NewFirmwareVersion:") ||
                message.StartsWith("response:NewWirelessDeviceFirmwareVersion:"))
            {
                if (!_isNewFirmwareTostNotified)
                {
                    _isNewFirmwareTostNotified = true;
                    SendMessage?.Invoke(this, "response:NotifyNewFirmwareToast");
                }
            }
        }

        internal void FireConfigurationChanged(ConfigElement configElement)
        {
            ConfigurationChanged?.Invoke(this, configElement);
        }

        /// <summary>
        /// Entry point for connection reports; it routes them through the IsConnected setter so
        /// that start, stop and notification all happen in one place.
        /// </summary>
        internal void ConnectionChanged(bool isConnected)
        {
            this.IsConnected = isConnected;
        }

        /// <summary>
        /// Called by the connection detectors and the repository: 1 is the RF dongle, 2 is
        /// Bluetooth.
        /// </summary>
        internal void ConnectionModeChanged(int connectionMode)
        {
            this.ConnectionMode = connectionMode == 2 ? DeviceConnectionMode.Bluetooth : DeviceConnectionMode.RF24;
        }
    }
}
