/*
 * Keeps a list of device managers current by turning device insert and remove notifications, and
 * Bluetooth connection changes, into Add and Remove commands on a queue. A single background
 * thread drains that queue and hands each command to processCommand. processCommand calls
 * addDevice or removeDevice, which change the list under deviceLock and raise DeviceConnected or
 * DeviceDisconnected. Managers stay in the list once added: a removed device only has its identity
 * cleared, so a later Add can reuse that slot. Interface names are matched case-insensitively
 * through ToUpper, and devices marked for firmware update are shielded from remove notifications.
 */
using NorlaLia.Core.Device;
using NorlaLia_Common;
using SOLRATRA.FX.Core.Common;
using SOLRATRA.FX.Core.Constant;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BluetoothDeviceDetector.Classes;
using LoggerUtility.Factories;

namespace NorlaLia.Core.Common
{
    public class DeviceRepository : IDeviceRepository
    {
        #region Private Fields
        private static readonly LoggerUtility.ILogger logger = LoggerFactory.LoggerInstance;
        /// <summary>
        /// Guards changes to _devices in addDevice and removeDevice, and changes to the
        /// firmware-update dictionary.
        /// </summary>
        private readonly object deviceLock = new object();
        /// <summary>
        /// Entries are never taken out of this list; removeDevice clears the identity fields so
        /// addDevice can reuse the entry.
        /// </summary>
        private List<IDeviceManager> _devices = new List<IDeviceManager>();
        /// <summary>
        /// Keys are upper-cased interface names; a key here makes DeviceDiscovery_DeviceRemoved
        /// ignore the remove notification for that device.
        /// </summary>
        private Dictionary<string, IDeviceManager> _firmwareUpdateInProcessDevices = new Dictionary<string, IDeviceManager>();
        protected readonly Thread threadProcessCommands;
        /// <summary>
        /// The queue object is also the monitor that producers and the consumer lock on.
        /// </summary>
        protected readonly Queue<APICommand> commandQueue = new Queue<APICommand>();
        /// <summary>
        /// Set once per enqueue to wake the consumer thread when the queue is empty.
        /// </summary>
        protected readonly AutoResetEvent sendCommandWait = new AutoResetEvent(false);
        protected bool continueRunning = true;
        private bool isBtDeviceConnected = false;
        private BTRFCommServiceProvider bTRFCommServiceProvider = new BTRFCommServiceProvider();
        /// <summary>
        /// Used as the interface name of the Bluetooth device when it is added or removed.
        /// </summary>
        private string btDeviceId = string.Empty;
        #endregion
        //***********************public properties************************
        public IList<IDeviceManager> Devices => _devices;

        //***********************private methods**************************
        #region constructor / destructors
        public DeviceRepository()
        {
            if (threadProcessCommands == null)
            {
                // A background thread, so it does not keep the process alive.
                threadProcessCommands = new Thread(new ThreadStart(this.consumeQueue))
                {
                    IsBackground = true,
                };
                // The consumer runs before any subscription or discovery, so commands produced by
                // the first ForceDiscover are drained as they arrive.
                threadProcessCommands.Start();

                //Register DeviceIn/out events
                DeviceDiscovery.DeviceInserted += DeviceDiscovery_DeviceInserted;
                DeviceDiscovery.DeviceRemoved += DeviceDiscovery_DeviceRemoved;

                // Subscribe to BTDeviceConnection status from BTRF lib
                bTRFCommServiceProvider.IsBTDeviceConnectedEvent += BTRFCommServiceProvider_IsBTDeviceConnectedEvent;

                DeviceDiscovery.Initialize();
                DeviceDiscovery.ForceDiscover();
            }
        }

        /// <summary>
        /// The name is upper-cased to match the dictionary keys. Removal of a device under firmware
        /// update is skipped here; UnmarkDeviceForFirmwareUpdateProcess can remove it later.
        /// </summary>
        private void DeviceDiscovery_DeviceRemoved(string interfaceName)
        {
            // Don't allow to remove during firmware Update process
            if (!_firmwareUpdateInProcessDevices.ContainsKey(interfaceName.ToUpper()))
            {
                enqueueCommand(APICommandType.Remove, new DeviceInfo() { interfaceName = interfaceName });
            }
        }

        /// <summary>
        /// Runs two independent checks that can each enqueue an Add. processCommand drops an Add
        /// whose interface name is already in the list.
        /// </summary>
        private void DeviceDiscovery_DeviceInserted(string interfaceName)
        {
            logger?.WriteLine("Comm DLL: CYRODEX DeviceInserted. InterfaceName = " + interfaceName);


            bool isOurDevice = false;
            ushort pVid = 0;
            ushort pPid = 0;
            ushort usagePage = 0;
            ushort usage = 0;
            ushort connectionMode = 0;
            // Not awaited, so this Add may be queued before or after the one below. It also writes
            // the Bluetooth fields from a pool thread.
            Task.Run(async () =>
            {
                await bTRFCommServiceProvider.Initalize(16700, 42260);
                isBtDeviceConnected = bTRFCommServiceProvider.IsBTDeviceConnected;

                if (isBtDeviceConnected)
                {
                    logger?.WriteLine("Comm DLL: CYRODEX DeviceInserted. isBtDeviceConnected = " + isBtDeviceConnected.ToString());

                    btDeviceId = bTRFCommServiceProvider.btDeviceId;

                    enqueueCommand(APICommandType.Add, new DeviceInfo() { interfaceName = btDeviceId, vid = 16700, pid = 42260, connectionMode = 2 });
                }
            });


            // Device Discovery code
            if (DeviceDiscovery.GetDeviceInformation(interfaceName, out pVid, out pPid, out usagePage, out usage, out _, out _))
            {
                // Decides from vid, pid and usage values whether to add the device, and supplies
                // the connection mode used for it.
                isOurDevice = DetectDevice.isOurDevice(pVid, pPid, out connectionMode, usagePage, usage);

                // Enqueue Add command for matching device found
                if (isOurDevice)
                {
                    enqueueCommand(APICommandType.Add, new DeviceInfo() { interfaceName = interfaceName, vid = pVid, pid = pPid, connectionMode = connectionMode });
                }
            }
        }

        /// <summary>
        /// On connect, enqueues an Add for the Bluetooth id. On disconnect, goes through
        /// DeviceDiscovery_DeviceRemoved so the firmware-update check still applies.
        /// </summary>
        private void BTRFCommServiceProvider_IsBTDeviceConnectedEvent(object sender, bool bTdeviceIsConnected)
        {
            logger?.WriteLine("Comm DLL: CYRODEX BTRFCommServiceProvider_IsBTDeviceConnectedEvent. bTdeviceIsConnected = " + bTdeviceIsConnected.ToString());

            isBtDeviceConnected = bTdeviceIsConnected;
            // Read on disconnect as well, so the remove uses whatever id the provider holds at
            // that moment.
            btDeviceId = bTRFCommServiceProvider.btDeviceId;

            if (bTdeviceIsConnected)
            {
                logger?.WriteLine("Comm DLL: CYRODEX BTRFCommServiceProvider_IsBTDeviceConnectedEvent. btDeviceId = " + btDeviceId);

                enqueueCommand(APICommandType.Add, new DeviceInfo() { interfaceName = btDeviceId, vid = 16700, pid = 42260, connectionMode = 2 });
            }

            if (!isBtDeviceConnected)
            {
                DeviceDiscovery_DeviceRemoved(btDeviceId);
            }
        }

        /// <summary>
        /// Runs on the consumer thread. It picks a manager to reuse or creates one, sets its
        /// identity, adds it to the list and raises DeviceConnected.
        /// </summary>
        private void addDevice(string interfaceName, ushort pVid, ushort pPid, ushort connectionMode)
        {
            lock (deviceLock)
            {
                //Configure Device if available
                DeviceManager _disconnectedDevice = _devices.FirstOrDefault(d => !d.IsConnected) as DeviceManager;
                // With every manager connected and pid 42261 arriving, the add is ignored if the
                // first connected manager has pid 42260. For example, 42260 is connected and 42261
                // arrives: the method returns with no event.
                if (_devices.Count > 0 && _disconnectedDevice == null && pPid == 42261)
                {
                    _disconnectedDevice = _devices.FirstOrDefault(d => d.IsConnected) as DeviceManager;
                    if (_disconnectedDevice.PPid == 42260)
                    {
                        return;
                    }
                }



                // Special handling for FX2.0 device.
                if (pVid == 16700)
                {
                    // For these three pids, slot 0 becomes the target and replaces any candidate
                    // found above. If slot 0 holds 42262 the add is dropped. If slot 0 holds 42260
                    // and 42261 arrives, its name is cleared and then overwritten below, so slot 0
                    // now serves 42261.
                    if (pPid == 42260 || pPid == 42261 || pPid == 42262)
                    {
                        if (_devices.Count > 0)
                        {
                            _disconnectedDevice = _devices[0] as DeviceManager;

                            if (_disconnectedDevice.PPid == 42262)
                            {
                                return;
                            }
                            // Another connection type of the same device takes over the existing instance
                            else if (_disconnectedDevice.PPid != pPid)
                            {
                                _disconnectedDevice.InterfaceName = null;
                            }
                        }
                    }
                }

                // Create Device manager if not available
                if (_disconnectedDevice == null)
                {
                    // The index passed is the current count, which is the position the manager
                    // takes when it is added below.
                    _disconnectedDevice = new DeviceManager(this, _devices.Count);
                }

                // Assign Interface Name
                if (interfaceName != null)
                {
                    // Identity is set before InterfaceName, the value that processCommand and
                    // removeDevice look up. A null interfaceName skips this, but the manager is
                    // still listed and the event still raised.
                    _disconnectedDevice.PVid = pVid;
                    _disconnectedDevice.PPid = pPid;
                    _disconnectedDevice.ConnectionModeChanged(connectionMode);
                    _disconnectedDevice.InterfaceName = interfaceName;
                }

                // Add device manager if current manager list until unless already added to devices
                if (!_devices.Contains(_disconnectedDevice))
                {
                    // Prevents a reused manager from being listed twice.
                    _devices.Add(_disconnectedDevice);
                }

                // Raise event that the device Connected
                DeviceConnected?.Invoke(this);
            }
        }

        /// <summary>
        /// Removes the dead/killed device from the device discovery mechanism
        /// </summary>
        private void removeDevice(string interfaceName, bool forceDiscover = true)
        {
            // The lookup runs outside the lock and matches names case-insensitively. A null name
            // matches the first manager whose InterfaceName is null.
            if (_devices?.FirstOrDefault(d => (d as DeviceManager)?.InterfaceName?.ToUpper() == interfaceName?.ToUpper()) is DeviceManager _killedDevice)
            {

                lock (deviceLock)
                {
                    // Only identity is cleared; the manager stays listed for reuse.
                    _killedDevice.PVid = 0;
                    _killedDevice.PPid = 0;
                    _killedDevice.InterfaceName = null;

                    // Raise event that the device Disconnected
                    DeviceDisconnected?.Invoke(this);

                    // Rediscovery lets a device that is still present be added again.
                    if (forceDiscover)
                    {
                        NorlaLia_Common.DeviceDiscovery.ForceDiscover();
                    }
                }
            }
        }

        internal void MarkDeviceForFirmwareUpdateProcess(DeviceManager deviceManager)
        {
            if (deviceManager != null && deviceManager.InterfaceName != null)
            {
                lock (deviceLock)
                {
                    // Marking the same name again replaces the stored manager.
                    _firmwareUpdateInProcessDevices[deviceManager.InterfaceName.ToUpper()] = deviceManager;
                }
            }
        }

        /// <summary>
        /// Removes the mark. Only when a mark existed and forceRemoveAndDiscover is true, it also
        /// removes the device directly, bypassing the queue. The nested lock in removeDevice is
        /// fine because Monitor locks are re-entrant.
        /// </summary>
        internal void UnmarkDeviceForFirmwareUpdateProcess(DeviceManager deviceManager, bool forceRemoveAndDiscover)
        {
            if (deviceManager != null && deviceManager.InterfaceName != null)
            {
                lock (deviceLock)
                {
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
        /// Relays a manager's connection state as repository events without changing the list.
        /// </summary>
        internal void ConnectionChanged(bool isConnected)
        {
            if (!isConnected)
            {
                // Raise event that the device Disconnected
                DeviceDisconnected?.Invoke(this);
            }
            else
            {
                // Raise event that the device Connected
                DeviceConnected?.Invoke(this);
            }
        }

        protected Result enqueueCommand(APICommandType commandType, object parameter)
        {
            // Waits up to 100 ms for the queue lock. On timeout it returns CommandRetry without
            // queuing; callers in this class discard the Result.
            if (!Monitor.TryEnter(commandQueue, 100))
            {
                return Result.CommandRetry;
            }

            commandQueue.Enqueue(new APICommand(commandType, parameter));
            Monitor.Exit(commandQueue);

            // Signalled after the lock is released, so the consumer can dequeue at once.
            sendCommandWait.Set();

            return Result.Success;
        }

        private void consumeQueue()
        {
            // Count is read without the lock as a quick check. If taking the lock times out, the
            // loop simply retries.
            while (continueRunning == true)
            {
                if (commandQueue.Count > 0)
                {
                    if (!Monitor.TryEnter(commandQueue, 100))
                    {
                        continue;
                    }

                    APICommand command = commandQueue.Dequeue();
                    Monitor.Exit(commandQueue);
                    // Processing happens outside the queue lock, so producers are not held up by
                    // addDevice or removeDevice.
                    processCommand(command);
                }
                else
                {
                    // The event auto-resets. A Set that arrives during processing leaves it
                    // signalled, so this returns at once and Count is checked again.
                    sendCommandWait.WaitOne();
                    continue;
                }
            }
        }

        /// <summary>
        /// An Add goes ahead only if no manager already has the name; a Remove only if one does.
        /// Any exception is caught and discarded, so the consumer thread keeps running.
        /// </summary>
        protected virtual void processCommand(APICommand command)
        {
            try
            {
                DeviceInfo device = (DeviceInfo)command.Parameter;
                switch (command.CommandType)
                {
                    case APICommandType.Add:
                        if (_devices?.FirstOrDefault(x => (x as DeviceManager)?.InterfaceName?.ToUpper() == device.interfaceName?.ToUpper()) == null)
                        {
                            addDevice(device.interfaceName,device.vid,device.pid,device.connectionMode);
                        }
                        break;
                    case APICommandType.Remove:
                        if (_devices?.FirstOrDefault(x => (x as DeviceManager)?.InterfaceName?.ToUpper() == device.interfaceName?.ToUpper()) is DeviceManager)
                        {
                            removeDevice(device.interfaceName);
                        }
                        break;
                    default:
                        break;
                }
            }
            catch (Exception)
            {
            }
        }
        #endregion
        //***********************public events****************************
        public event OnNotificationEvent DeviceConnected;

        public event OnNotificationEvent DeviceDisconnected;
    }

    public enum APICommandType
    {
        Add = 0,
        Remove = 1
    }

    /// <summary>
    /// Passed boxed as the command parameter and cast back in processCommand.
    /// </summary>
    public struct DeviceInfo
    {
        public string interfaceName;
        public ushort vid;
        public ushort pid;
        public ushort connectionMode;
    }
}
