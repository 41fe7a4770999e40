/*
 * Holds the connection and wireless flags for one DeviceManager, and gives the owner Start and
 * Stop calls to bracket its use.
 */
namespace NorlaLia.Core.Device
{
    using System.Timers;

    using NorlaLia.Core.Common;
    using NorlaLia_Common;

    /// <summary>
    /// This class is specialized to discover connectivity status of Martell.
    /// </summary>
    internal class DeviceConnectionDetector
    {
        #region Private members

        /// <summary>
        /// Starts as true, so a new instance reports connected until a caller writes false through
        /// IsConnected.
        /// </summary>
        private bool _isConnected = true;

        private DeviceManager _deviceManager;

        /// <summary>
        /// No member of this class writes this field, so IsWireless reads false.
        /// </summary>
        private bool _isWireless = false;

        #endregion

        #region Public properties

        public bool IsConnected
        {
            get { return _isConnected; }
            // The setter stores the value as given, so readers see whatever was written last.
            set { _isConnected = value; }
        }

        public bool IsWireless
        {
            get { return _isWireless; }
        }

        #endregion

        #region Constructor / Initialization

        /// <summary>
        /// Create an instance of this class.
        /// </summary>
        public DeviceConnectionDetector(DeviceManager deviceManager)
        {
            _deviceManager = deviceManager;
        }

        public void Start()
        {
        }

        public void Stop()
        {
        }
        #endregion
    }
}
