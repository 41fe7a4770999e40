/*
 * Registers or unregisters a device described by a plug-in assembly in the 64-bit view of the
 * local machine registry. Main loads the assembly named by the second argument and finds a type
 * called DeviceRegisterInfo. It creates that type as IDeviceRegisterInfo, then either writes one
 * device key per revision under the AFXCapableDevices path or deletes those keys. The
 * AssemblyResolve handler is hooked before loading, so dependencies the runtime cannot locate can
 * come from resources embedded in this executable. The exit code is 0 only when a register or
 * unregister call returns without throwing.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using NorlaLia_Common;
using Microsoft.Win32;

namespace DeviceRegisterUtility
{
    class Program
    {
        static int Main(string[] args)
        {
            // Starts at 1 so that usage errors, a missing type and caught exceptions all exit with
            // failure.
            int ret = 1;
            // Attached before LoadFrom so that dependencies needed during LoadFrom, GetTypes or
            // CreateInstance can be resolved from embedded resources.
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);
            if (args.Length == 2)
            {
                try
                {
                    // The mode in args[0] is checked only after loading and instantiating, so an
                    // unknown mode still loads the plug-in before usage is printed.
                    Assembly assembly = Assembly.LoadFrom(args[1]);                    
                    // Matches the simple type name regardless of namespace, and the first match
                    // wins. GetTypes can throw if some types fail to load, which lands in the
                    // catch below.
                    Type type = assembly.GetTypes().FirstOrDefault(t => t.Name == "DeviceRegisterInfo");
                    if (type != null)
                    {
                        // Needs a public parameterless constructor. If the type does not implement
                        // IDeviceRegisterInfo, the cast throws and the catch reports it.
                        IDeviceRegisterInfo iDeviceRegisterInfo = (IDeviceRegisterInfo)Activator.CreateInstance(type);
                        if (iDeviceRegisterInfo != null)
                        {
                            // Lower-casing accepts "-I" and "-U" as well.
                            if (args[0].ToLower() == "-i")
                            {
                                // Register
                                registerDeviceInfo(iDeviceRegisterInfo);
                                ret = 0;
                            }
                            else if (args[0].ToLower() == "-u")
                            {
                                // Unregister
                                unregisterDeviceInfo(iDeviceRegisterInfo);
                                ret = 0;
                            }
                            else
                            {
                                Console.WriteLine("USAGE : DeviceRegisterUtility.exe [-i|-u] communcation.dll");
                            }
                        }
                        else
                        {
                            Console.WriteLine("ERROR : Unable to create DeviceRegisterInfo instance");
                        }
                    }
                    else
                    {
                        Console.WriteLine("ERROR : Unable to find DeviceRegisterInfo");
                    }
                }
                catch (Exception ex)
                {
                    // Only the message is printed and ret stays 1. A failure partway through
                    // registration can leave some revisions already written.
                    Console.WriteLine("EXCEPTION : " + ex.Message);
                }
            }
            else
            {
                Console.WriteLine("USAGE : DeviceRegisterUtility.exe [-i|-u] communcation.dll");
            }

            return ret;
        }

        /// <summary>
        /// Appends ".dll" to the simple name from the requested full name and loads the first
        /// manifest resource whose name ends with it. For example, a request for "NorlaLia_Common,
        /// Version=..." looks for a resource ending in "NorlaLia_Common.dll". Returning null lets
        /// the runtime report the load failure normally.
        /// </summary>
        private static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            Assembly thisAssembly = Assembly.GetExecutingAssembly();
            AssemblyName assemblyName = new AssemblyName(args.Name);
            var dllName = assemblyName.Name + ".dll";

            var resources = thisAssembly.GetManifestResourceNames().Where(s => s.EndsWith(dllName));
            if (resources.Any())
            {
                var resourceName = resources.First();
                using (Stream stream = thisAssembly.GetManifestResourceStream(resourceName))
                {
                    if (stream == null) return null;

                    // The whole resource is buffered so that it can be loaded from bytes.
                    var block = new byte[stream.Length];

                    try
                    {
                        stream.Read(block, 0, block.Length);
                        // Load failures are swallowed and fall through to the null return.
                        return Assembly.Load(block);
                    }
                    catch (Exception)
                    {
                        // ignored
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Registration touches no key outside the three revision paths, and existing values under
        /// the device key are overwritten.
        /// </summary>
        private static void registerDeviceInfo(IDeviceRegisterInfo iDeviceRegisterInfo)
        {
            Console.WriteLine("INFO : Registering -> " + iDeviceRegisterInfo.Description);
            RegistryKey pathKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            if (pathKey != null)
            {
                string[] revArray = { "2.0", "2.1", "2.2" };
                foreach (string revision in revArray)
                {
                    // CreateSubKey opens the revision key if it exists or creates the whole path,
                    // writable in both cases.
                    RegistryKey rootKey = pathKey.CreateSubKey(@"SOFTWARE\Cyberel\System\AFXCapableDevices\" + revision, true);
                    if (rootKey != null)
                    {
                        // The device key is the Id's string form, upper-cased and wrapped in
                        // braces. Unregistration builds the same name to find it.
                        RegistryKey key = rootKey.CreateSubKey("{" + iDeviceRegisterInfo.Id.ToString().ToUpper() + "}", true);
                        if (key != null)
                        {
                            /* CommunicationDLL */
                            string communicationDLL = iDeviceRegisterInfo.GetType().Assembly.Location;
                            // Revisions other than 2.0 point to a sibling file with the revision
                            // digits appended. For example, C:\dev\comm.dll for rev 2.1 becomes
                            // C:\dev\comm_21.dll. Only the path is written; the file is not
                            // checked.
                            if (revision != "2.0")
                                communicationDLL = Path.GetDirectoryName(communicationDLL) + "\\" + Path.GetFileNameWithoutExtension(communicationDLL)
                                                   + "_" + revision.Replace(".", "") + Path.GetExtension(communicationDLL);
                            // Every value is stored as a string; DeviceType and
                            // SupportedInterfaces use their ToString form.
                            key.SetValue("CommunicationDLL", communicationDLL, RegistryValueKind.String);
                            /* Description */
                            key.SetValue("Description", iDeviceRegisterInfo.Description, RegistryValueKind.String);
                            /* DeviceType */
                            key.SetValue("DeviceType", iDeviceRegisterInfo.DeviceType.ToString(), RegistryValueKind.String);
                            /* Model */
                            key.SetValue("Model", iDeviceRegisterInfo.Model, RegistryValueKind.String);
                            /* PID */
                            key.SetValue("PID", iDeviceRegisterInfo.PID, RegistryValueKind.String);
                            /* SupportedInterfaces */
                            key.SetValue("SupportedInterfaces", iDeviceRegisterInfo.SupportedInterfaces.ToString(), RegistryValueKind.String);
                            /* VID */
                            key.SetValue("VID", iDeviceRegisterInfo.VID, RegistryValueKind.String);
                            key.Close();
                            Console.WriteLine("INFO : Registering done for rev " + revision);
                        }
                        rootKey.Close();
                    }
                }
                pathKey.Close();
            }
        }

        /// <summary>
        /// Removes the device key from every revision that registration writes.
        /// </summary>
        private static void unregisterDeviceInfo(IDeviceRegisterInfo iDeviceRegisterInfo)
        {
            Console.WriteLine("INFO : Unregistering -> " + iDeviceRegisterInfo.Description);
            // Open SOFTWARE\Cyberel\System\AFXCapableDevices on 64/32bit machine
            RegistryKey pathKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            if (pathKey != null)
            {
                // Every revision the register path writes is cleaned up.
                string[] revArray = { "2.0", "2.1", "2.2" };
                foreach (string revision in revArray)
                {
                    // OpenSubKey rather than CreateSubKey, so a revision path that does not exist
                    // is skipped without creating it.
                    RegistryKey rootKey = pathKey.OpenSubKey(@"SOFTWARE\Cyberel\System\AFXCapableDevices\" + revision, true);
                    if (rootKey != null)
                    {
                        // delete a specific device (does not complain if it does not exist)
                        rootKey.DeleteSubKeyTree("{" + iDeviceRegisterInfo.Id.ToString().ToUpper() + "}", false);
                        rootKey.Close();
                    }
                }
                pathKey.Close();
            }
        }
    }
}
