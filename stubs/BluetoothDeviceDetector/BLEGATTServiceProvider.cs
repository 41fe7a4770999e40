// Stand-in for the maker's Bluetooth detector library (BluetoothDeviceDetector), which is not part of this code
// base: the Bluetooth LE device with the VID and PID given is the first block of the device file (format in
// NorlaLia_Common's DeviceDiscovery.cs) marked `bluetooth` whose `info` line has that VID and PID. Its battery
// level is the first byte of its reply to "2A 19" (the GATT Battery Level characteristic), e.g.
// "reply 2A 19 = 55" for 0x55 = 85 %; 0 without such a reply or device. Initialize raises
// BatteyLevelBTModeEvent once with that level when the device is there.
using System;
using System.Linq;
using System.Threading.Tasks;
using NorlaLia_Common;

namespace BluetoothDeviceDetector.Classes
{
    public class BLEGATTServiceProvider
    {
        private static readonly byte[] _batteryLevelCharacteristic = { 0x2A, 0x19 };
        private ushort _vid;
        private ushort _pid;

        public event EventHandler<int> BatteyLevelBTModeEvent;

        public Task Initialize(ushort vid, ushort pid)
        {
            _vid = vid;
            _pid = pid;
            if (IsDeviceConnected())
            {
                BatteyLevelBTModeEvent?.Invoke(this, GetBatteryLevel());
            }

            return Task.CompletedTask;
        }

        public bool IsDeviceConnected()
        {
            return SimulatedDevices.Find(_vid, _pid, true) != null;
        }

        public int GetBatteryLevel()
        {
            byte[] level = SimulatedDevices.Find(_vid, _pid, true)?.Replies
                .Where(r => r.Key.SequenceEqual(_batteryLevelCharacteristic))
                .Select(r => r.Value)
                .FirstOrDefault();
            return level != null && level.Length > 0 ? level[0] : 0;
        }
    }
}
