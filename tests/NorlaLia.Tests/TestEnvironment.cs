using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace NorlaLia.Tests
{
    /// <summary>
    /// Gives the test run its own Mono registry and starts the built programs as a user would.
    /// </summary>
    internal static class TestEnvironment
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "norlalia-tests-" + Process.GetCurrentProcess().Id);
        public static readonly string BinDir = Path.GetDirectoryName(typeof(TestEnvironment).Assembly.Location);

        static TestEnvironment()
        {
            Directory.CreateDirectory(Root);
            // Mono keeps HKLM under this folder; set before this process touches the registry.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
            // Every plug-in's firmware downloads go to the server on this machine.
            using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).CreateSubKey(@"SOFTWARE\Cyberel\Cyberel CC Components for SOLRATRA"))
            {
                key.SetValue("UseTestServer", 1);
                key.SetValue("TestServerUrl", FirmwareServer.Instance.Url);
            }
        }

        public static string Bin(string file) => Path.Combine(BinDir, file);

        public static (int ExitCode, string Output) Run(string exe, params string[] args)
        {
            var result = RunOnce(exe, args);
            // Mono 6.8 now and then crashes (SIGSEGV, exit code 139) while shutting down after the
            // program has done its work; such a run is started once more.
            return result.ExitCode == 139 ? RunOnce(exe, args) : result;
        }

        private static (int ExitCode, string Output) RunOnce(string exe, string[] args)
        {
            var info = new ProcessStartInfo("mono", "\"" + Bin(exe) + "\" " + string.Join(" ", args))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true, RedirectStandardError = true,
            };
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Root, "registry");
            using (var process = Process.Start(info))
            {
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output);
            }
        }
    }
}
