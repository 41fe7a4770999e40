/*
 * Keeps a list of device managers in step with the arrivals and removals that DeviceDiscovery
 * reports, and raises DeviceConnected or DeviceDisconnected on each change. A manager is never
 * taken out of the list. Removal only clears its interface name and IDs, so the slot keeps its
 * index and a later arrival can reuse it. While an interface is marked for a firmware update, its
 * removal notices are ignored until it is unmarked, and unmarking can force a removal and a new
 * discovery pass. Interface names are compared without regard to case.
 */
using SOLRATRA.FX.Core.Common;
using NorlaLia_Common;
using NorlaLia.Core.Device;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace NorlaLia.Core.Common
{
    public class DeviceRepository : IDeviceRepository
    {
        /// <summary>
        /// Returns the live list, so callers see slots filled and cleared in place.
        /// </summary>
        public IList<IDeviceManager> Devices
        {
            get { return _devices; }
        }

        public event OnNotificationEvent DeviceConnected;
        public event OnNotificationEvent DeviceDisconnected;

        private List<IDeviceManager> _devices = new List<IDeviceManager>();
        private Dictionary<string, IDeviceManager> _firmwareUpdateInProcessDevices = new Dictionary<string, IDeviceManager>();
        private static readonly LoggerUtility.ILogger logger = LoggerUtility.Factories.LoggerFactory.LoggerInstance;
        public DeviceRepository()
        {
            DeviceDiscovery.DeviceInserted += DeviceDiscovery_DeviceInserted;
            DeviceDiscovery.DeviceRemoved += DeviceDiscovery_DeviceRemoved;
            DeviceDiscovery.Initialize();
            DeviceDiscovery.ForceDiscover();
            // If discovery found nothing, a slot with no interface name is added, so the list
            // holds at least one manager once construction ends.
            if(_devices.Count == 0)
            {
                addDevice(null, 0, 0);
            }
        }

        private void DeviceDiscovery_DeviceRemoved(string interfaceName)
        {
            lock (this)
            {
                // Notices for an interface marked by MarkDeviceForFirmwareUpdateProcess are
                // dropped, so its manager keeps its name and IDs during the update.
                if(!_firmwareUpdateInProcessDevices.ContainsKey(interfaceName.ToUpper()))
                {
                    removeDevice(interfaceName);
                }
            }
        }

        private void DeviceDiscovery_DeviceInserted(string interfaceName)
        {
            ushort pVid;
            ushort pPid;
            if (DetectDevice.isOurDevice(interfaceName, this, out pVid, out pPid))
            {
                lock (this)
                {
                    addDevice(interfaceName, pVid, pPid);
                }
            }
        }

        private void addDevice(string interfaceName, ushort pVid, ushort pPid)
        {
            // A manager that already holds this interface ends the call with no event. With a null
            // name, any manager whose name is null matches.
            DeviceManager deviceManager = _devices?.FirstOrDefault(d => (d as DeviceManager)?.InterfaceName?.ToUpper() == interfaceName?.ToUpper()) as DeviceManager;
            if (deviceManager == null)
            {
                // The first slot with no device is reused before a new one is created. A present
                // wireless device whose link is down keeps its slot.
                deviceManager = _devices.FirstOrDefault(d => (d as DeviceManager)?.InterfaceName == null) as DeviceManager;

                // For this vendor ID and these two product IDs, slot 0 is used whenever the list
                // is not empty, whichever slot was free. If slot 0 holds 0x4E9D, the arrival is
                // ignored. If it holds the other ID, it is logged and cleared, and the thread
                // sleeps one second while the caller's lock is held. Example: slot 0 holds 0x4EC0
                // and 0x4E9D arrives, so slot 0 switches to 0x4E9D, and a later 0x4EC0 arrival
                // returns here.
                if (pVid == 0x461 && (pPid == 0x4EC0 || pPid == 0x4E9D))
                {
                    if (_devices.Count > 0)
                    {
                        deviceManager = (DeviceManager)_devices[0];
                        
                        if (deviceManager.PPid == 0x4E9D)
                        {
                            return;
                        }
                        
                        if (deviceManager.PPid != pPid)
                        {
                            logger?.WriteError($"pVID : {pVid}, pPID : {pPid}, interfaceName : {interfaceName}");
                            deviceManager.InterfaceName = null;
                            Thread.Sleep(1000);
                        }
                    }
                }


                // When no slot is free, a new manager gets the current count as its index.
                if (deviceManager == null)
                {
                    deviceManager = new DeviceManager(this, _devices.Count);
                }
                
                // The constructor's placeholder call passes null, which leaves the new slot
                // without a name or IDs.
                if(interfaceName != null)
                {
                    deviceManager.PVid = pVid;
                    deviceManager.PPid = pPid;
                    deviceManager.InterfaceName = interfaceName;
                }

                if (!_devices.Contains(deviceManager))
                {
                    _devices.Add(deviceManager);
                }
                DeviceConnected?.Invoke(this);
            }
        }

        private void removeDevice(string interfaceName, bool forceDiscover = true)
        {
            DeviceManager deviceManager = _devices?.FirstOrDefault(d => (d as DeviceManager)?.InterfaceName?.ToUpper() == interfaceName?.ToUpper()) as DeviceManager;
            if (deviceManager != null)
            {
                // The manager stays in the list. Only its name and IDs are cleared, so addDevice
                // can reuse the slot.
                deviceManager.InterfaceName = null;
                deviceManager.PVid = 0;
                deviceManager.PPid = 0;
                DeviceDisconnected?.Invoke(this);
                // By default a discovery pass follows, so a device that is still present registers
                // again.
                if (forceDiscover)
                {
                    DeviceDiscovery.ForceDiscover();
                }
            }
        }

        internal void MarkDeviceForFirmwareUpdateProcess(DeviceManager deviceManager)
        {
            if (deviceManager != null && deviceManager.InterfaceName != null)
            {
                lock (this)
                {
                    // Keyed by upper-cased name. Marking the same interface twice just overwrites
                    // the entry.
                    _firmwareUpdateInProcessDevices[deviceManager.InterfaceName.ToUpper()] = deviceManager;
                }
            }
        }

        internal void UnmarkDeviceForFirmwareUpdateProcess(DeviceManager deviceManager, bool forceRemoveAndDiscover)
        {
            if (deviceManager != null && deviceManager.InterfaceName != null)
            {
                lock (this)
                {
                    // Unmarking a name that was never marked does nothing, not even the forced
                    // removal.
                    if (_firmwareUpdateInProcessDevices.ContainsKey(deviceManager.InterfaceName.ToUpper()))
                    {
                        _firmwareUpdateInProcessDevices.Remove(deviceManager.InterfaceName.ToUpper());
                        if (forceRemoveAndDiscover)
                        {
                            removeDevice(deviceManager.InterfaceName, forceRemoveAndDiscover);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only relays the state to the events. The list and its slots are left unchanged.
        /// </summary>
        internal void ConnectionChanged(bool isConnected)
        {
            if (!isConnected)
            {
                DeviceDisconnected?.Invoke(this);
            }
            else
            {
                DeviceConnected?.Invoke(this);
            }
        }
    }
}
