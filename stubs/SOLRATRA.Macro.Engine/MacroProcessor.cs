// Stand-in for the maker's macro engine library (SOLRATRA.Macro.Engine), which is not part of this code base:
// while registered, a processor hands its device's input reports (the `input` lines of the device file, see
// NorlaLia_Common's DeviceDiscovery.cs) to the callback on a background thread, polling the file every 100 ms,
// and appends what the callback returns to the device log (the device file's path + ".log") as
// "<interfaceName> keyaction <ActionType> <Name>", or "<interfaceName> keyaction none" for null. Inputs are
// counted per device: the n-th input line is handed over once, whichever processor of the device runs then.
using System;
using System.Collections.Generic;
using System.Threading;
using NorlaLia_Common;
using SOLRATRA.FX.Core.Macro;

namespace SOLRATRA.Macro.Engine.Classes
{
    public class MacroProcessor
    {
        public delegate KeyAction GetKeyActionCallbackHid(byte[] hidData, long timeStamp, out ushort makeCode, out ushort flags, out ushort vKey, out uint message, out uint extraInformation);

        private static readonly Dictionary<string, int> _handedOver = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        private readonly string _interfaceName;
        private readonly GetKeyActionCallbackHid _callback;
        private volatile bool _running = true;

        internal MacroProcessor(string interfaceName, GetKeyActionCallbackHid callback)
        {
            _interfaceName = interfaceName;
            _callback = callback;
            new Thread(run) { IsBackground = true }.Start();
        }

        internal void Stop()
        {
            _running = false;
        }

        private void run()
        {
            while (_running)
            {
                byte[] input = nextInput();
                if (input == null)
                {
                    Thread.Sleep(100);
                    continue;
                }

                KeyAction action = _callback(input, DateTime.Now.Ticks, out _, out _, out _, out _, out _);
                SimulatedDevices.Log(_interfaceName + " keyaction " + (action == null ? "none" : action.ActionType + " " + action.Name));
            }
        }

        private byte[] nextInput()
        {
            SimulatedDevice device;
            try
            {
                device = SimulatedDevices.Find(_interfaceName);
            }
            catch (Exception)
            {
                return null;
            }

            lock (_handedOver)
            {
                _handedOver.TryGetValue(_interfaceName, out int count);
                if (!_running || device == null || count >= device.Inputs.Count)
                {
                    return null;
                }

                _handedOver[_interfaceName] = count + 1;
                return device.Inputs[count];
            }
        }
    }
}
