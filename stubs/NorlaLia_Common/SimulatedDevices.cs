// Stand-in for the HID devices behind the maker's libraries, which are not part of this code base:
// reads the simulated devices from the device file named by NORLALIA_DEVICES (format in DeviceDiscovery.cs)
// and appends to the device log (the device file's path + ".log"). Shared by the other stand-ins.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace NorlaLia_Common
{
    internal class SimulatedDevice
    {
        internal string InterfaceName;
        internal ushort[] Info = new ushort[6];
        internal List<string> HardwareIds = new List<string>();
        internal bool Bluetooth;
        internal List<KeyValuePair<byte[], byte[]>> Replies = new List<KeyValuePair<byte[], byte[]>>();
        internal List<byte[]> Inputs = new List<byte[]>();
    }

    internal static class SimulatedDevices
    {
        private static readonly object _logLock = new object();

        private static string devicesPath
        {
            get { return Environment.GetEnvironmentVariable("NORLALIA_DEVICES"); }
        }

        internal static List<SimulatedDevice> Read()
        {
            var devices = new List<SimulatedDevice>();
            string path = devicesPath;
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return devices;
            }

            SimulatedDevice device = null;
            foreach (string rawLine in File.ReadAllLines(path))
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }

                string[] parts = line.Split(new[] { ' ', '\t' }, 2, StringSplitOptions.RemoveEmptyEntries);
                string rest = parts.Length > 1 ? parts[1].Trim() : string.Empty;
                if (parts[0] == "device")
                {
                    device = new SimulatedDevice { InterfaceName = rest };
                    devices.Add(device);
                }
                else if (device == null)
                {
                    continue;
                }
                else if (parts[0] == "info")
                {
                    device.Info = words(rest).Select(parseNumber).ToArray();
                }
                else if (parts[0] == "hwid")
                {
                    device.HardwareIds.Add(rest);
                }
                else if (parts[0] == "bluetooth")
                {
                    device.Bluetooth = true;
                }
                else if (parts[0] == "reply")
                {
                    string[] sides = rest.Split('=');
                    device.Replies.Add(new KeyValuePair<byte[], byte[]>(ParseHex(sides[0]), ParseHex(sides[1])));
                }
                else if (parts[0] == "input")
                {
                    device.Inputs.Add(ParseHex(rest));
                }
            }

            return devices;
        }

        internal static SimulatedDevice Find(string interfaceName)
        {
            return Read().FirstOrDefault(d => string.Equals(d.InterfaceName, interfaceName, StringComparison.OrdinalIgnoreCase));
        }

        internal static SimulatedDevice Find(ushort vid, ushort pid, bool bluetoothOnly)
        {
            return Read().FirstOrDefault(d => (d.Bluetooth || !bluetoothOnly) && d.Info[0] == vid && d.Info[1] == pid);
        }

        internal static byte[] ParseHex(string text)
        {
            return words(text).Select(b => byte.Parse(b, NumberStyles.HexNumber)).ToArray();
        }

        internal static string ToHex(IEnumerable<byte> bytes)
        {
            return string.Join(" ", bytes.Select(b => b.ToString("X2")));
        }

        internal static void Log(string line)
        {
            lock (_logLock)
            {
                File.AppendAllText(devicesPath + ".log", line + Environment.NewLine);
            }
        }

        private static string[] words(string text)
        {
            return text.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private static ushort parseNumber(string text)
        {
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                return ushort.Parse(text.Substring(2), NumberStyles.HexNumber);
            }

            return ushort.Parse(text);
        }
    }
}
