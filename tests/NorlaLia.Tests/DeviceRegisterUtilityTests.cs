/*
 * Runs DeviceRegisterUtility.exe on plug-in DLLs and checks its exit code and output, and the
 * registry keys it writes in the 64-bit view of HKEY_LOCAL_MACHINE. A successful install must
 * leave one key per revision 2.0, 2.1 and 2.2 under the device ID, and an uninstall must remove
 * all three. DeviceKey is the lookup both phases share. Bad arguments must end with exit code 1
 * and output that begins with the expected text.
 */
using Microsoft.Win32;
using Xunit;

namespace NorlaLia.Tests
{
    public class DeviceRegisterUtilityTests
    {
        private const string Devices = @"SOFTWARE\Cyberel\System\AFXCapableDevices\";

        /// <summary>
        /// Opens the revision and ID subkey in the 64-bit view, so the same keys are read whatever
        /// the bitness of the test process; OpenSubKey returns null when the key is absent, which
        /// the uninstall check relies on.
        /// </summary>
        internal static RegistryKey DeviceKey(string revision, string id) =>
            RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(Devices + revision + @"\{" + id + "}");

        [Theory]
        [InlineData("NorlaLia.TullyRGB.dll", "EB6AFEC1-7095-4EBB-9239-29C01D555242", "0x04F2", "0x1968")]
        [InlineData("NorlaLia.Guldan.dll", "2DDD0AA9-AE30-4D63-AEF4-9E3253BD4D49", "0x0461", "0x4EC0")]
        [InlineData("NorlaLia.AW320M.dll", "DF96D966-EA34-4567-81C4-357609112EFE", "0x413C", "0x302A")]
        [InlineData("NorlaLia.Durotan.dll", "26412901-D581-46D1-8F1A-72D9EE95A469", "0x04F2", "0x1666")]
        [InlineData("NorlaLia.AW920H.dll", "4097D8DD-04FD-48D1-A52A-1CEA06DB0069", "0x413C", "0xA515")]
        [InlineData("NorlaLia.Martell.dll", "1BA3A74A-44CA-44E8-929C-9A815A2B379B", "0x04F2", "0x1830")]
        [InlineData("NorlaLia.Tully.dll", "236A9DD7-8950-41BA-A59C-8E500D8923D5", "0x04F2", "0x1831")]
        public void RegistersAndUnregistersEveryRevision(string dll, string id, string vid, string pid)
        {
            var (code, output) = TestEnvironment.Run("DeviceRegisterUtility.exe", "-i", TestEnvironment.Bin(dll));
            // Passing the output as the message puts the utility's text into the failure report
            // when the code is not 0.
            Assert.True(code == 0, output);
            foreach (var revision in new[] { "2.0", "2.1", "2.2" })
            {
                Assert.Contains("INFO : Registering done for rev " + revision, output);
                using (var key = DeviceKey(revision, id))
                {
                    Assert.Equal(vid, key.GetValue("VID"));
                    Assert.Equal(pid, key.GetValue("PID"));
                    // Revision 2.0 keeps the DLL's own name and later revisions add the revision
                    // without its dot, so 2.1 expects NorlaLia.TullyRGB_21.dll.
                    string suffix = revision == "2.0" ? "" : "_" + revision.Replace(".", "");
                    // Only the end of the stored value is compared, so whatever comes before the
                    // file name is not checked.
                    Assert.EndsWith(System.IO.Path.GetFileNameWithoutExtension(dll) + suffix + ".dll", (string)key.GetValue("CommunicationDLL"));
                    foreach (var name in new[] { "Description", "DeviceType", "Model", "SupportedInterfaces" })
                        Assert.NotNull(key.GetValue(name));
                }
            }

            (code, output) = TestEnvironment.Run("DeviceRegisterUtility.exe", "-u", TestEnvironment.Bin(dll));
            Assert.True(code == 0, output);
            foreach (var revision in new[] { "2.0", "2.1", "2.2" })
                Assert.Null(DeviceKey(revision, id));
        }

        [Theory]
        [InlineData("USAGE", "-i")]
        [InlineData("USAGE", "-x", "NorlaLia.TullyRGB.dll")]
        [InlineData("ERROR : Unable to find DeviceRegisterInfo", "-i", "NorlaLia_Common.dll")]
        [InlineData("EXCEPTION : ", "-i", "missing.dll")]
        public void RefusesBadArguments(string message, params string[] args)
        {
            // Only the cases with a DLL argument have two entries; their file name goes through
            // TestEnvironment.Bin as in the install test, while the lone -i case is passed
            // unchanged.
            if (args.Length == 2) args[1] = TestEnvironment.Bin(args[1]);
            var (code, output) = TestEnvironment.Run("DeviceRegisterUtility.exe", args);
            Assert.True(code == 1, output);
            // The message must open the output, so a usage or error line printed later would not
            // match.
            Assert.StartsWith(message, output);
        }
    }
}
