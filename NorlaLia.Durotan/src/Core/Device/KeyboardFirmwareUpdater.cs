using System;
using System.Diagnostics;
using System.Threading;
using NorlaLia_Common;

namespace NorlaLia.Core.Device
{
    /// <summary>
    /// Sent with (int) in the "response:UpdateFirmware:UpdateError:" messages.
    /// </summary>
    internal enum KeyboardFirmwareUpdaterStatus
    {
        Started,
        Done,
        ErrorNoFilesInArchive,
        ErrorUpdateStarterFile,
        ErrorUpdateFailed
    }

    internal delegate void KeyboardFirmwareUpdaterStatusEventHandler(KeyboardFirmwareUpdaterStatus status, string interfaceName);

    internal delegate void KeyboardFirmwareUpdaterProgressEventHandler(int progress, string interfaceName);

    /// <summary>
    /// Runs the updater program of a firmware archive for one keyboard. The program gets the
    /// keyboard type and the interface name as its arguments, writes its progress (0 to 100) one
    /// number a line to standard output and exits with 0 once the keyboard is updated. The events
    /// name the interface they are about.
    /// </summary>
    internal static class KeyboardFirmwareUpdater
    {
        public static event KeyboardFirmwareUpdaterStatusEventHandler KeyboardFirmwareUpdaterStatusEvent;
        public static event KeyboardFirmwareUpdaterProgressEventHandler KeyboardFirmwareUpdaterProgressEvent;

        /// <summary>
        /// Nothing to prepare: each update runs its own program.
        /// </summary>
        public static void Initialize()
        {
        }

        /// <summary>
        /// False when the program cannot be started. Otherwise Started is raised before this
        /// returns, then the progress the program writes, then Done or, on a non-zero exit code,
        /// ErrorUpdateFailed.
        /// </summary>
        public static bool StartUpdater(string updaterPath, string workingDirectory, KeyboardType keyboardType, string interfaceName)
        {
            Process process;
            try
            {
                process = Process.Start(new ProcessStartInfo(updaterPath, keyboardType + " \"" + interfaceName + "\"")
                {
                    WorkingDirectory = workingDirectory,
                    UseShellExecute = false,
                    RedirectStandardOutput = true
                });
            }
            catch (Exception)
            {
                return false;
            }

            if (process == null)
            {
                return false;
            }

            KeyboardFirmwareUpdaterStatusEvent?.Invoke(KeyboardFirmwareUpdaterStatus.Started, interfaceName);
            new Thread(() => watchUpdater(process, interfaceName)) { IsBackground = true }.Start();
            return true;
        }

        private static void watchUpdater(Process process, string interfaceName)
        {
            string line;
            while ((line = process.StandardOutput.ReadLine()) != null)
            {
                if (int.TryParse(line, out int progress))
                {
                    KeyboardFirmwareUpdaterProgressEvent?.Invoke(progress, interfaceName);
                }
            }

            process.WaitForExit();
            KeyboardFirmwareUpdaterStatusEvent?.Invoke(process.ExitCode == 0 ? KeyboardFirmwareUpdaterStatus.Done : KeyboardFirmwareUpdaterStatus.ErrorUpdateFailed, interfaceName);
            process.Dispose();
        }
    }
}
