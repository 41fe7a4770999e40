// Stand-in for the maker's Bluetooth detector library (BluetoothDeviceDetector), which is not part of this code
// base: the Bluetooth device with the VID and PID given is the first block of the device file (format in
// NorlaLia_Common's DeviceDiscovery.cs) marked `bluetooth` whose `info` line has that VID and PID; btDeviceId is
// its interface name (kept after it leaves). After Initalize, IsBTDeviceConnectedEvent is raised when that
// device comes or goes, as DeviceDiscovery sees the file change.
using System;
using System.Threading.Tasks;
using NorlaLia_Common;

namespace BluetoothDeviceDetector.Classes
{
    public class BTRFCommServiceProvider
    {
        private ushort _vid;
        private ushort _pid;
        private bool _watching;

        public event EventHandler<bool> IsBTDeviceConnectedEvent;

        public bool IsBTDeviceConnected { get; private set; }

        public string btDeviceId { get; private set; } = string.Empty;

        public Task Initalize(ushort vid, ushort pid)
        {
            _vid = vid;
            _pid = pid;
            update();
            if (!_watching)
            {
                _watching = true;
                DeviceDiscovery.DeviceInserted += onDeviceChanged;
                DeviceDiscovery.DeviceRemoved += onDeviceChanged;
                DeviceDiscovery.Initialize();
            }

            return Task.CompletedTask;
        }

        private void onDeviceChanged(string interfaceName)
        {
            bool wasConnected = IsBTDeviceConnected;
            update();
            if (IsBTDeviceConnected != wasConnected)
            {
                IsBTDeviceConnectedEvent?.Invoke(this, IsBTDeviceConnected);
            }
        }

        private void update()
        {
            SimulatedDevice device = SimulatedDevices.Find(_vid, _pid, true);
            IsBTDeviceConnected = device != null;
            if (device != null)
            {
                btDeviceId = device.InterfaceName;
            }
        }
    }
}
