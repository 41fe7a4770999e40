// Stand-in for the device discovery of the maker's common library (NorlaLia_Common), which is not part of
// this code base. The devices are simulated from a plain text device file named by the environment variable
// NORLALIA_DEVICES, read anew on every call (no variable or no file: no devices). After Initialize the file
// is polled every 150 ms and DeviceInserted / DeviceRemoved are raised as devices appear in it or leave it
// (interface names compare without case). Replace the file in one step (write another file, then File.Replace
// it) so that a poll never sees it half written or missing; a file that cannot be read or parsed skips that poll.
//
// Device file format, one statement a line; a line whose first non-blank character is '#' is a comment
// (interface names may hold '#'); blank lines are ignored. Numbers are hex with 0x or decimal; bytes are
// two-digit hex separated by spaces.
//
//   device <interfaceName>             starts a device; the lines below belong to it
//   info <vid> <pid> <a> <b> <c> <d>   what GetDeviceInformation returns (all 0 without this line)
//   hwid <hardware id>                 repeatable; what GetHadwareIdsFromInterfaceName returns
//   bluetooth                          marks a Bluetooth device (BluetoothDeviceDetector)
//   reply <hex prefix> = <hex bytes>   repeatable; HidHelper answers a report that starts with the prefix
//                                      (report ID included) with these bytes; the first match wins
//   input <hex bytes>                  repeatable; an input report the device sends (SOLRATRA.Macro.Engine)
//
// Example:
//   device \\?\hid#vid_04f2&pid_1830&mi_01&col05#7&1a2b3c4d&0&0004#{4d1e55b2-f16f-11cf-88cb-001111000030}
//   info 0x04F2 0x1830 0x41 0x41 0 0
//   hwid HID\VID_04F2&PID_1830&REV_0045&MI_01&Col05
//   reply 00 C0 09 = 00 C0 09 00 00 CC
//   input 00 05 00 00 00
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace NorlaLia_Common
{
    public delegate void DeviceEvent(string interfaceName);

    public static class DeviceDiscovery
    {
        private static readonly object _lock = new object();
        private static Thread _watcher;
        // The devices the host has been told of, so that each one that leaves is reported.
        private static HashSet<string> _known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public static event DeviceEvent DeviceInserted;
        public static event DeviceEvent DeviceRemoved;

        public static void Initialize()
        {
            lock (_lock)
            {
                if (_watcher == null)
                {
                    _known.UnionWith(presentNames() ?? new HashSet<string>());
                    _watcher = new Thread(watch) { IsBackground = true };
                    _watcher.Start();
                }
            }
        }

        public static void ForceDiscover()
        {
            List<SimulatedDevice> devices = SimulatedDevices.Read();
            lock (_lock)
            {
                _known.UnionWith(devices.Select(d => d.InterfaceName));
            }
            foreach (SimulatedDevice device in devices)
            {
                DeviceInserted?.Invoke(device.InterfaceName);
            }
        }

        public static bool GetDeviceInformation(string interfaceName, out ushort vid, out ushort pid, out ushort a, out ushort b, out ushort c, out ushort d)
        {
            SimulatedDevice device = SimulatedDevices.Find(interfaceName);
            ushort[] info = device?.Info ?? new ushort[6];
            vid = info[0];
            pid = info[1];
            a = info[2];
            b = info[3];
            c = info[4];
            d = info[5];
            return device != null;
        }

        public static string[] GetHadwareIdsFromInterfaceName(string interfaceName)
        {
            return SimulatedDevices.Find(interfaceName)?.HardwareIds.ToArray();
        }

        private static void watch()
        {
            while (true)
            {
                Thread.Sleep(150);
                HashSet<string> present = presentNames();
                if (present == null)
                {
                    continue;
                }

                List<string> removed, inserted;
                lock (_lock)
                {
                    removed = _known.Where(n => !present.Contains(n)).ToList();
                    inserted = present.Where(n => !_known.Contains(n)).ToList();
                    _known = present;
                }

                foreach (string interfaceName in removed)
                {
                    DeviceRemoved?.Invoke(interfaceName);
                }

                foreach (string interfaceName in inserted)
                {
                    DeviceInserted?.Invoke(interfaceName);
                }
            }
        }

        private static HashSet<string> presentNames()
        {
            try
            {
                return new HashSet<string>(SimulatedDevices.Read().Select(d => d.InterfaceName), StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
