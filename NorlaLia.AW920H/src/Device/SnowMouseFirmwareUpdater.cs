using System;
using System.Diagnostics;
using System.Threading;
using LoggerUtility;

namespace NorlaLia.Core.Device
{
    internal enum SnowMouseFirmwareUpdaterStatus
    {
        Success = 0,
        InProgress = 1,
        Failed = 2
    }

    internal delegate void SnowMouseFirmwareUpdaterStatusEventHandler(SnowMouseFirmwareUpdaterStatus status, string interfaceName);

    internal delegate void SnowMouseFirmwareUpdaterProgressEventHandler(int progress, string interfaceName);

    /// <summary>
    /// Runs the updater program of a firmware archive for one interface. The updater gets the
    /// device type and the interface name as arguments and prints its progress in percent, one
    /// number a line; its exit code 0 means success.
    /// </summary>
    internal static class SnowMouseFirmwareUpdater
    {
        private static readonly ILogger logger = LoggerUtility.Factories.LoggerFactory.LoggerInstance;

        /// <summary>
        /// InProgress once the updater has started, then Success or Failed when it has ended.
        /// </summary>
        public static event SnowMouseFirmwareUpdaterStatusEventHandler SnowMouseFirmwareUpdaterStatusEvent;

        public static event SnowMouseFirmwareUpdaterProgressEventHandler SnowMouseFirmwareUpdaterProgressEvent;

        /// <summary>
        /// Nothing to prepare: every StartUpdater runs its own updater process.
        /// </summary>
        public static void Initialize()
        {
        }

        /// <summary>
        /// Starts the updater in the folder the archive was extracted to and watches it on a
        /// background thread. False when it cannot be started; no event is raised then.
        /// </summary>
        public static bool StartUpdater(string updaterPath, string workingDirectory, string deviceType, string interfaceName)
        {
            Process process = new Process();
            process.StartInfo = new ProcessStartInfo(updaterPath, deviceType + " \"" + interfaceName + "\"")
            {
                WorkingDirectory = workingDirectory,
                UseShellExecute = false,
                RedirectStandardOutput = true
            };

            try
            {
                process.Start();
            }
            catch (Exception e)
            {
                logger?.WriteError("StartUpdater Failed -> " + e.Message);
                return false;
            }

            SnowMouseFirmwareUpdaterStatusEvent?.Invoke(SnowMouseFirmwareUpdaterStatus.InProgress, interfaceName);

            new Thread(() =>
            {
                string line;
                while ((line = process.StandardOutput.ReadLine()) != null)
                {
                    if (int.TryParse(line.Trim(), out int progress))
                    {
                        SnowMouseFirmwareUpdaterProgressEvent?.Invoke(progress, interfaceName);
                    }
                }

                process.WaitForExit();
                SnowMouseFirmwareUpdaterStatus status = process.ExitCode == 0 ? SnowMouseFirmwareUpdaterStatus.Success : SnowMouseFirmwareUpdaterStatus.Failed;
                logger?.WriteLine("Firmware updater ended with " + process.ExitCode);
                process.Dispose();
                SnowMouseFirmwareUpdaterStatusEvent?.Invoke(status, interfaceName);
            })
            {
                IsBackground = true
            }.Start();

            return true;
        }
    }
}
