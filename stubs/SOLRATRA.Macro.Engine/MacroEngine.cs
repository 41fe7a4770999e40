// Stand-in for the maker's macro engine library (SOLRATRA.Macro.Engine), which is not part of this code base:
// finds a device of the device file (format in NorlaLia_Common's DeviceDiscovery.cs) by VID and PID only (the
// first such device; the four further numbers are not compared) and gives it a handle, the same one each time,
// and keeps at most one MacroProcessor per handle (a new one replaces the old).
using System;
using System.Collections.Generic;
using NorlaLia_Common;

namespace SOLRATRA.Macro.Engine.Classes
{
    public static class MacroEngine
    {
        // A handle is its interface name's index here plus one.
        private static readonly List<string> _interfaceNames = new List<string>();
        private static readonly Dictionary<UIntPtr, MacroProcessor> _processors = new Dictionary<UIntPtr, MacroProcessor>();

        public static bool Initialize()
        {
            return true;
        }

        public static UIntPtr FindHidDeviceHandle(ushort vid, ushort pid, ushort a, ushort b, ushort c, ushort d)
        {
            SimulatedDevice device = SimulatedDevices.Find(vid, pid, false);
            if (device == null)
            {
                return UIntPtr.Zero;
            }

            lock (_interfaceNames)
            {
                int index = _interfaceNames.FindIndex(n => string.Equals(n, device.InterfaceName, StringComparison.OrdinalIgnoreCase));
                if (index < 0)
                {
                    _interfaceNames.Add(device.InterfaceName);
                    index = _interfaceNames.Count - 1;
                }

                return new UIntPtr((uint)index + 1);
            }
        }

        public static MacroProcessor GetMacroProcessorForDevice(UIntPtr handle, object unused, MacroProcessor.GetKeyActionCallbackHid callback)
        {
            string interfaceName;
            lock (_interfaceNames)
            {
                interfaceName = _interfaceNames[(int)handle.ToUInt32() - 1];
            }

            var processor = new MacroProcessor(interfaceName, callback);
            lock (_processors)
            {
                RemoveMacroProcessorForDevice(handle);
                _processors[handle] = processor;
            }

            return processor;
        }

        public static void RemoveMacroProcessorForDevice(UIntPtr handle)
        {
            lock (_processors)
            {
                if (_processors.TryGetValue(handle, out MacroProcessor processor))
                {
                    processor.Stop();
                    _processors.Remove(handle);
                }
            }
        }
    }
}
