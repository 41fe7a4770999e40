using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using SOLRATRA.FX.Core.Common;

namespace NorlaLia.Tests
{
    /// <summary>
    /// A device file for the HID stand-ins (NORLALIA_DEVICES) and its log, and the plug-ins as the
    /// host loads them: one repository per plug-in for the whole run.
    /// </summary>
    internal sealed class DeviceFile
    {
        private static readonly Dictionary<string, IDeviceRepository> Repositories = new Dictionary<string, IDeviceRepository>();

        public readonly string Path;
        private string _content;

        public DeviceFile(string name, string content)
        {
            Path = System.IO.Path.Combine(TestEnvironment.Root, name + ".devices");
            Write(content);
        }

        /// <summary>The sample device file example/devices/&lt;name&gt;.devices.</summary>
        public static string Example(string name)
        {
            string dir = TestEnvironment.BinDir;
            while (!File.Exists(System.IO.Path.Combine(dir, "NorlaLia.sln"))) dir = System.IO.Path.GetDirectoryName(dir);
            return File.ReadAllText(System.IO.Path.Combine(dir, "example", "devices", name + ".devices"));
        }

        /// <summary>Makes this the device file the stand-ins read, with the given devices.</summary>
        public void Write(string content)
        {
            _content = content;
            Use();
        }

        public void Use()
        {
            // Swapped in one step: the stand-ins poll the file and would see a half-written one.
            File.WriteAllText(Path + ".new", _content);
            if (File.Exists(Path)) File.Replace(Path + ".new", Path, null);
            else File.Move(Path + ".new", Path);
            Environment.SetEnvironmentVariable("NORLALIA_DEVICES", Path);
        }

        public void ClearLog() => File.Delete(Path + ".log");

        /// <summary>The reports written to the devices since the last ClearLog, hex after "> ".</summary>
        public string[] Log => File.Exists(Path + ".log") ? File.ReadAllLines(Path + ".log") : new string[0];

        public string[] Reports => Log.Where(l => l.Contains(" > ")).Select(l => l.Substring(l.IndexOf(" > ") + 3)).ToArray();

        public static IDeviceRepository Repository(string dll)
        {
            lock (Repositories)
            {
                if (!Repositories.TryGetValue(dll, out var repository))
                {
                    Assembly plugin = Assembly.LoadFrom(TestEnvironment.Bin(dll));
                    Type type = plugin.GetTypes().First(t => t.IsPublic && !t.IsAbstract && typeof(IDeviceRepository).IsAssignableFrom(t));
                    repository = (IDeviceRepository)Activator.CreateInstance(type);
                    Repositories[dll] = repository;
                }
                return repository;
            }
        }

        /// <summary>
        /// Makes this the device file and returns the plug-in's connected device at full brightness,
        /// once the reports of its start have stopped, with an empty log.
        /// </summary>
        public IDeviceManager Connected(string dll)
        {
            Use();
            var repository = Repository(dll);
            Xunit.Assert.True(WaitFor(() => repository.Devices.Any(d => d.IsConnected)));
            var device = repository.Devices.First(d => d.IsConnected);
            device.LightingManager.SetGlobalBrightnessLevel(100);
            SettledReports();
            ClearLog();
            return device;
        }

        public static bool WaitFor(Func<bool> condition, int milliseconds = 10000)
        {
            for (int waited = 0; !condition(); waited += 20)
            {
                if (waited > milliseconds) return false;
                Thread.Sleep(20);
            }
            return true;
        }

        /// <summary>Waits until the log has stopped growing, so that queued device work is done.</summary>
        public string[] SettledReports(int quietMilliseconds = 300)
        {
            int count = -1;
            while (true)
            {
                Thread.Sleep(quietMilliseconds);
                var reports = Reports;
                if (reports.Length == count) return reports;
                count = reports.Length;
            }
        }
    }
}
