// Stand-in for the maker's HID helper library, which is not part of this code base: talks to a device
// simulated from the device file (format in DeviceDiscovery.cs). WriteData appends the report to the device
// log (the device file's path + ".log") as "<interfaceName> > <hex bytes>", trailing zero bytes left out,
// and keeps it pending. A read answers the pending report with the device's first reply whose prefix the
// report starts with, else with the report itself (an echoing device), padded with zeros or cut to the
// length asked for; with nothing pending, or the device gone, it returns false and null.
using System;
using System.Linq;
using NorlaLia_Common;

namespace NorlaLia.Core.HidHelperUtility
{
    public class HidHelper : IDisposable
    {
        private readonly string _interfaceName;
        private byte[] _pending;

        public HidHelper(string interfaceName)
        {
            _interfaceName = interfaceName;
        }

        public bool WriteData(byte[] data)
        {
            if (SimulatedDevices.Find(_interfaceName) == null)
            {
                return false;
            }

            int length = data.Length;
            while (length > 1 && data[length - 1] == 0)
            {
                length--;
            }

            SimulatedDevices.Log(_interfaceName + " > " + SimulatedDevices.ToHex(data.Take(length)));
            _pending = (byte[])data.Clone();
            return true;
        }

        public bool ReadData(int length, out byte[] data)
        {
            data = null;
            byte[] report = _pending;
            _pending = null;
            SimulatedDevice device = SimulatedDevices.Find(_interfaceName);
            if (report == null || device == null)
            {
                return false;
            }

            byte[] answer = device.Replies
                .Where(r => r.Key.Length <= report.Length && r.Key.SequenceEqual(report.Take(r.Key.Length)))
                .Select(r => r.Value)
                .FirstOrDefault() ?? report;
            data = new byte[length];
            Array.Copy(answer, data, Math.Min(length, answer.Length));
            return true;
        }

        public bool ReadDataOverLapped(int timeout, int length, out byte[] data)
        {
            return ReadData(length, out data);
        }

        public void Dispose()
        {
            _pending = null;
        }
    }
}
