/*
 * Tests the AW920H headset dongle plug-in over a simulated dongle, with a single manager that
 * stays the same while the headset moves between dongles and Bluetooth. The constructor restores
 * the device file to the example and waits up to 15 s for that manager. It then subscribes to the
 * manager's messages and clears the log once the brightness-100 reports settle. Helpers rewrite
 * the file to move, unlink or relink the headset, change replies or add input reports, and they
 * wait for the messages collected as these arrive. Dispose writes the example back and, after a
 * move, waits until the dongle links again, so that the next test starts in RF24.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;
using SOLRATRA.FX.Core.Common;
using SOLRATRA.FX.Core.Constant;
using SOLRATRA.FX.Core.Lighting;
using Xunit;

namespace NorlaLia.Tests
{
    /// <summary>
    /// The AW920H headset dongle plug-in as the host loads it, over a simulated dongle. Each new
    /// link to the headset costs the plug-in's 5 s wait for the device.
    /// </summary>
    public class AW920HTests : IDisposable
    {
        /// <summary>
        /// Read once; tests build their device files from it by replacing parts, such as the PID
        /// A515 or the interface name #aw920h.
        /// </summary>
        private static readonly string Example = DeviceFile.Example("aw920h");
        private static readonly DeviceFile File = new DeviceFile("aw920h", Example);
        /// <summary>The input reports of the example dongle so far: the stand-in hands each line over once.</summary>
        private static readonly List<string> ExampleInputs = new List<string>();
        /// <summary>
        /// A Bluetooth entry with interface BTHENUM\aw920h, VID 0x413C, PID 0xA514 and no replies;
        /// appended to a dongle's entry, it puts both devices in the file at once.
        /// </summary>
        private const string Bluetooth = "device BTHENUM\\aw920h\ninfo 0x413C 0xA514 0 0 0 0\nbluetooth\n";
        private readonly IDeviceRepository _repository;
        private readonly IDeviceManager _device;
        private readonly List<string> _messages = new List<string>();
        /// <summary>
        /// Set by Move, so that Dispose waits for the headset to come back only after a test has
        /// moved it.
        /// </summary>
        private bool _moved;

        public AW920HTests()
        {
            File.Use();
            _repository = DeviceFile.Repository("NorlaLia.AW920H.dll");
            // 15000 ms covers the plug-in's 5 s wait for the device; Single then asserts that
            // there is exactly one manager.
            Assert.True(DeviceFile.WaitFor(() => _repository.Devices.Any(d => d.IsConnected), 15000));
            _device = _repository.Devices.Single();
            _device.SendMessage += onSendMessage;
            _device.LightingManager.SetGlobalBrightnessLevel(100);
            File.SettledReports();
            File.ClearLog();
        }

        public void Dispose()
        {
            // Messages are cleared before the example is written back, so Linked and the
            // IsWireless check see only the messages of the restore; a failed check here fails the
            // test that moved the headset.
            ClearMessages();
            File.Write(Example);
            if (_moved)
            {
                Assert.True(Linked());
                Assert.Contains("response:IsWireless:true", Messages);
                Assert.Equal(DeviceConnectionMode.RF24, Mode);
            }
            _device.SendMessage -= onSendMessage;
        }

        private DeviceConnectionMode Mode => ((IDeviceManager3)_device).ConnectionMode;

        private string[] Messages
        {
            // Messages arrive while tests poll them, so each access takes the lock, and Messages
            // hands out a copy that later additions do not change.
            get { lock (_messages) return _messages.ToArray(); }
        }

        private void onSendMessage(object sender, string message)
        {
            lock (_messages) _messages.Add(message);
        }

        private void ClearMessages()
        {
            lock (_messages) _messages.Clear();
        }

        /// <summary>
        /// Counts the matching messages, so count 2 waits for a second IsWireless:true; the default
        /// wait is 10 s.
        /// </summary>
        private bool WaitForMessage(string message, int count = 1, int milliseconds = 10000) =>
            DeviceFile.WaitFor(() => Messages.Count(m => m == message) >= count, milliseconds);

        /// <summary>Other devices in the device file: the plug-in links the headset anew.</summary>
        private void Move(string devices)
        {
            // Messages are cleared before the write, so the waits after a move react only to
            // messages that the move causes.
            ClearMessages();
            File.Write(devices);
            _moved = true;
        }

        /// <summary>Waits until the device is connected again, its parts started (the last message of a connection).</summary>
        private bool Linked() => WaitForMessage("cmd:DeviceConnected", 1, 20000);

        /// <summary>
        /// The pattern's .* stops at the end of the line, so only that reply line's answer is
        /// replaced; for example, Reply(x, "00 C0 09", "00 C0 09 00 00 00") makes the 00 C0 09
        /// request read a link that is down. The prefix is used as a regex unchanged.
        /// </summary>
        private static string Reply(string devices, string prefix, string bytes) =>
            Regex.Replace(devices, "reply " + prefix + " = .*", "reply " + prefix + " = " + bytes);

        /// <summary>
        /// Battery(Example, 10) gives 00 C0 0A 00 00 01 64 00 00 00 00 0A: the charging flag goes
        /// into byte 7, quick charging into byte 9, and the level in hex into the last byte, so 85
        /// is written as 55.
        /// </summary>
        private static string Battery(string devices, int level, int charging = 0, int quickCharging = 0) =>
            Reply(devices, "00 C0 0A", $"00 C0 0A 00 00 01 64 {charging:X2} 00 {quickCharging:X2} 00 {level:X2}");

        /// <summary>The example dongle sends these input reports, after those sent before.</summary>
        private void Input(params string[] reports)
        {
            // The full list is written each time because MacroProcessor counts handed-over inputs
            // per interface name in a static table: earlier lines keep their places, and only the
            // lines past the count are new. The list is static for the same reason, since that
            // count outlives each test instance.
            ExampleInputs.AddRange(reports);
            File.Write(Example + string.Concat(ExampleInputs.Select(r => "input " + r + "\n")));
        }

        /// <summary>Unlinks and links the headset through input reports: a fresh connection of the same dongle.</summary>
        private void Relink()
        {
            ClearMessages();
            // The link byte 00 unlinks the headset and CC links it again; Linked waits for the
            // DeviceConnected that ends the new connection.
            Input("00 C0 09 00 00 00", "00 C0 09 00 00 CC");
            Assert.True(Linked());
        }

        /// <summary>The reports written to the device, without the polls' status reads.</summary>
        private string[] Written() => File.SettledReports().Where(r => !r.StartsWith("00 C0")).ToArray();

        [Fact]
        public void DongleAndBluetoothHeadsetShareTheOneInstance()
        {
            Assert.Equal(DeviceConnectionMode.RF24, Mode);

            Move(Example + Bluetooth);
            Assert.True(Linked());
            Assert.Equal(DeviceConnectionMode.Bluetooth, Mode);

            // The 0xA516 dongle takes the headset over from Bluetooth.
            Move(Example.Replace("A515", "A516").Replace("#aw920h", "#a516") + Bluetooth);
            // The new dongle is served by the same manager, and Single shows that no second
            // manager was added.
            Assert.True(Linked());
            Assert.Equal(DeviceConnectionMode.RF24, Mode);
            Assert.Same(_device, _repository.Devices.Single());
        }

        [Fact]
        public void LinkStateIsReadAtStartByThePollAndFromInputReports()
        {
            string dongle = Example.Replace("#aw920h", "#link");
            // A renamed copy of the dongle has its link read as down, so the plug-in reports it as
            // wireless but does not connect it.
            Move(Reply(dongle, "00 C0 09", "00 C0 09 00 00 00"));
            Assert.True(WaitForMessage("response:IsWireless:true"));
            Assert.False(_device.IsConnected);

            // With the unchanged reply, the link reads as up.
            File.Write(dongle);
            Assert.True(Linked());
            // The poll links the headset anew: a new detector, whose start read finds it linked,
            Assert.True(WaitForMessage("response:IsWireless:true", 2));
            // with its HID helper in place, so the device information is read.
            ClearMessages();
            // GetDeviceColor and the firmware version are answered at once and come first in the
            // list, which shows that the device information was read on this connection.
            _device.MessageRecived("cmd:GetDeviceColor");
            _device.MessageRecived("cmd:GetCurrentFirmwareVersion");
            Assert.Equal(new[] { "response:GetDeviceColor:1", "response:GetCurrentFirmwareVersion:1.2" }, Messages.Take(2));

            ClearMessages();
            // The #link interface has handed over no inputs yet, so both lines are new: 07 ends
            // the link just as 00 does, and CC restores it, giving exactly one disconnect and then
            // one connect.
            File.Write(dongle + "input 00 C0 09 00 00 07\ninput 00 C0 09 00 00 CC\n");
            Assert.True(Linked());
            Assert.Equal(new[] { "cmd:DeviceDisconnected", "cmd:DeviceConnected" }, Messages.Where(m => m.StartsWith("cmd:")));
            Assert.True(_device.IsConnected);
            Assert.Equal(DeviceConnectionMode.RF24, Mode);
        }

        [Fact]
        public void BatteryMessagesFollowTheDeviceTheRegistryAndInputReports()
        {
            // The thresholds here are 10 and 20: a level of 10 gives state 2, 11 and 20 give 1,
            // and 21 gives 0, where the AW320M uses 3 and 10.
            foreach (var (level, state) in new[] { (10, 2), (11, 1), (20, 1), (21, 0) })
            {
                File.Write(Battery(Example, level));
                ClearMessages();
                _device.MessageRecived("cmd:GetBatteryLevelStatus");
                Assert.Contains($"response:GetBatteryLevelStatus:{level}", Messages);
                Assert.Contains($"response:NotifyBatteryStateToast:{state}", Messages);
            }

            File.Write(Battery(Example, 85, charging: 1, quickCharging: 1));
            ClearMessages();
            _device.MessageRecived("cmd:GetBatteryChargingStatus");
            // The headset charges; the dongle reports only its quick charging.
            Assert.Contains("response:GetQCBatteryChargingStatus:true", Messages);
            Assert.Contains("response:GetBatteryChargingStatus:false", Messages);

            // A registry level, 55 here, takes the place of the device's level; it is deleted
            // again so that later requests read the device.
            SetBatteryRegistry("BatteryLevel", 55);
            _device.MessageRecived("cmd:GetBatteryLevelStatus");
            Assert.Contains("response:GetBatteryLevelStatus:55", Messages);
            SetBatteryRegistry("BatteryLevel", null);

            ClearMessages();
            // The last byte 1E is 30; the plug-in sends the level on its own when the input report
            // comes, with no request.
            Input("00 C0 0A 00 00 01 64 00 00 00 00 1E");
            Assert.True(DeviceFile.WaitFor(() => Messages.Contains("response:GetBatteryLevelStatus:30")));

            // The 0xA516 dongle is wired: the registry's and the input reports' charging state are reported.
            string wired = Example.Replace("A515", "A516").Replace("#aw920h", "#a516");
            // The dongle is renamed as well as given PID A516, so the logs and the input count
            // treat it as another device.
            Move(wired);
            Assert.True(Linked());
            Assert.Contains("response:IsWireless:false", Messages);
            SetBatteryRegistry("BatteryCharging", 1);
            _device.MessageRecived("cmd:GetBatteryChargingStatus");
            Assert.Contains("response:GetBatteryChargingStatus:true", Messages);
            SetBatteryRegistry("BatteryCharging", null);
            _device.MessageRecived("cmd:GetBatteryChargingStatus");
            ClearMessages();
            // This input report sets the charging byte to 01 with level 55 (85), and the plug-in
            // reports charging as true from it.
            File.Write(wired + "input 00 C0 0A 00 00 01 64 01 00 00 00 55\n");
            Assert.True(WaitForMessage("response:GetBatteryChargingStatus:true"));
        }

        /// <summary>Sets a value under the headset's 2.1 key, or deletes it for null.</summary>
        private static void SetBatteryRegistry(string name, int? value)
        {
            // The key is opened or created in the 64-bit view of HKLM; deleting a value that does
            // not exist is not an error, and Flush commits the change.
            using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .CreateSubKey(@"SOFTWARE\Cyberel\System\AFXCapableDevices\2.1\{4097D8DD-04FD-48D1-A52A-1CEA06DB0069}"))
            {
                if (value == null) key.DeleteValue(name, false);
                else key.SetValue(name, value.Value);
                key.Flush();
            }
        }

        /// <summary>
        /// Builds an animation with ID 1 and one action on LED 1, at brightness 100 and tempo 1;
        /// the colours are ARGB values, such as 0xFFFF0000 for red.
        /// </summary>
        private static Animation Custom(Effect effect, params uint[] colors) =>
            new Animation(1, "custom")
            {
                Sequence = new List<Sequence> { new Sequence { LEDs = new List<int> { 1 }, Actions = new List<LightingAction> { new LightingAction { Effect = effect, Brightness = 100, Color = colors, Tempo = 1 } } } }
            };

        [Fact]
        public void AnimationsSendSetAnimationAtTheGlobalBrightness()
        {
            // Every write starts with 00 40; each animation is preceded by the profile report, and
            // saving an animation adds the save report.
            const string profile = "00 40 03 01 00 01", save = "00 40 60 07 00 15 A5 00 01";
            var lighting = _device.LightingManager;
            lighting.PlayAnimation(Custom(Effect.Color, 0xFFFF0000));
            Assert.Equal(new[] { profile, "00 40 10 0E 00 01 01 64 00 00 FF" }, Written());
            foreach (var (level, brightness) in new[] { (40, "23"), (0, "00"), (100, "64") })
            {
                File.ClearLog();
                lighting.SetGlobalBrightnessLevel(level);
                // Each brightness change resends the static red at the new level; 40 becomes 23
                // and 0 becomes 00.
                Assert.Equal(new[] { profile, $"00 40 10 0E 00 01 01 {brightness} 00 00 FF" }, Written());
            }

            File.ClearLog();
            lighting.PlayAnimation(Custom(Effect.Morph, 0xFFFF0000, 0xFF0000FF));
            // Written is called between the animations only to wait for their reports; the log is
            // cleared once, so the last call sees all three animations and the save.
            Written();
            lighting.PlayAnimation(Custom(Effect.Pulse, 0xFF00FF00));
            Written();
            lighting.SetDefaultCustomAnimation(Custom(Effect.Color, 0xFF0000FF));
            // For the morph, 03 is the mode and 02 follows it where a single colour gives 01; then
            // come brightness 64, tempo 01, duration 00, red FF 00 00 and blue 00 00 FF.
            Assert.Equal(new[] { profile, "00 40 10 0E 00 03 02 64 01 00 FF 00 00 00 00 FF", profile, "00 40 10 0E 00 05 01 64 01 00 00 FF",
                                 profile, "00 40 10 0E 00 01 01 64 00 00 00 00 FF", save }, Written());

            Assert.Equal(Result.Success, lighting.GetPredefinedAnimations(out var animations));
            // ID -> mode, colour code, brightness, tempo, duration and colours.
            var expected = new Dictionary<int, string>
            {
                [1] = "00 04 64", [2] = "02 01 64 01 00 00 FF", [3] = "04 04 64 01",
                [4] = "01 01 64 00 00 00 FF", [5] = "07 01 64 00 00 00 F0 F0", [6] = "00 01 64",
            };
            foreach (var animation in animations)
            {
                File.ClearLog();
                // Unlike the mouse test, even IDs are only played and odd IDs are saved; an ID
                // that is not in the dictionary fails the test at the lookup.
                if (animation.ID % 2 == 0) lighting.PlayCustomizedPredifinedAnimation(animation);
                else lighting.SetDefaultPredefinedAnimation(animation);
                var reports = new[] { profile, "00 40 10 0E 00 " + expected[animation.ID] };
                Assert.Equal(animation.ID % 2 == 0 ? reports : reports.Concat(new[] { save }), Written());
            }

            File.ClearLog();
            lighting.SetGlobalBrightnessLevel(40);
            // The last predefined animation is resent at brightness 40: 00 01 23 is ID 6's 00 01
            // 64 with 23 in place of 64.
            Assert.Equal(new[] { profile, "00 40 10 0E 00 00 01 23" }, Written());
            File.ClearLog();
            // An ID that the plug-in does not know writes nothing, not even the profile report.
            lighting.PlayCustomizedPredifinedAnimation(new PredefinedAnimation(99, "unknown", animations[0].Capabilities, Direction.None, 0, new List<Sequence>()));
            Assert.Empty(Written());
        }

        [Fact]
        public void MessagesAnswerFromTheDeviceInformation()
        {
            var changed = new List<ConfigElement>();
            OnConfigurationChangedEvent onChanged = (sender, element) => changed.Add(element);
            _device.ConfigurationChanged += onChanged;
            ClearMessages();
            // The six commands are sent one after another; the Battery and CheckForUpdate answers
            // that come along with them are filtered out below.
            foreach (var command in new[] { "GetDeviceColor", "IsConnectionModeBluetooth", "IsWireless", "GetCurrentFirmwareVersion", "FireConfigurationChanged", "ResetDevice" })
            {
                _device.MessageRecived("cmd:" + command);
            }
            _device.ConfigurationChanged -= onChanged;

            var expected = new[]
            {
                "response:GetDeviceColor:1", "response:IsConnectionModeBluetooth:false", "response:IsWireless:true",
                "response:GetCurrentFirmwareVersion:1.2", "response:GetCurrentWirelessDeviceFirmwareVersion:1.1", "response:ResetDevice:NoRestartRequired",
            };
            // GetCurrentFirmwareVersion answers with both the firmware version 1.2 and the
            // wireless device firmware version 1.1; FireConfigurationChanged sends no message but
            // raises ConfigurationChanged once, with Settings.
            Assert.Equal(expected, Messages.Where(m => !m.Contains("Battery") && !m.Contains("CheckForUpdate")));
            Assert.Equal(ConfigElement.Settings, Assert.Single(changed));
            // ResetDevice writes this one report to the device and answers that no restart is
            // required.
            Assert.Equal(new[] { "00 40 62 08 00 36 31 18 38 27 98 10 94" }, Written());
        }

        /// <summary>
        /// Returns only the firmware and CheckForUpdate answers of one check, once
        /// CheckForUpdateDone has come.
        /// </summary>
        private string[] CheckForUpdate()
        {
            ClearMessages();
            _device.MessageRecived("cmd:CheckForUpdate");
            Assert.True(WaitForMessage("response:CheckForUpdateDone"));
            return Messages.Where(m => m.Contains("Firmware") || m.Contains("CheckForUpdate")).ToArray();
        }

        [Fact]
        public void CheckForUpdateTellsOfNewerFirmwareWithOneToastPerConnection()
        {
            // Relink gives a fresh connection, so the first check below may toast even if an
            // earlier test already did.
            Relink();
            var server = FirmwareServer.Instance;
            // Versions newer than the device's 1.2 and 1.1 bring both new versions and one toast;
            // the second check on the same connection gives the versions without the toast.
            server.Serve("/16700_42261.json", Encoding.UTF8.GetBytes("{\"Version\":\"1.3\",\"WirelessDeviceVersion\":\"1.4\"}"));
            Assert.Equal(new[] { "response:NewFirmwareVersion:1.3", "response:NotifyNewFirmwareToast", "response:NewWirelessDeviceFirmwareVersion:1.4", "response:CheckForUpdateDone" }, CheckForUpdate());
            Assert.Equal(new[] { "response:NewFirmwareVersion:1.3", "response:NewWirelessDeviceFirmwareVersion:1.4", "response:CheckForUpdateDone" }, CheckForUpdate());

            // Versions equal to the device's, and then null served at the same path, leave only
            // CheckForUpdateDone.
            server.Serve("/16700_42261.json", Encoding.UTF8.GetBytes("{\"Version\":\"1.2\",\"WirelessDeviceVersion\":\"1.1\"}"));
            Assert.Equal(new[] { "response:CheckForUpdateDone" }, CheckForUpdate());
            server.Serve("/16700_42261.json", null);
            Assert.Equal(new[] { "response:CheckForUpdateDone" }, CheckForUpdate());
        }

        /// <summary>The UpdateFirmware messages after the download's progress, which ends at 100.</summary>
        private string[] UpdateMessages()
        {
            // The WebClient raises its progress on the thread pool, so the last one may come after the download's end.
            Assert.True(WaitForMessage("response:UpdateFirmware:FileDownloadProgress:100"));
            // Keeps the part after response:UpdateFirmware:, then drops the download progress
            // values, which are not compared.
            var update = Messages.Where(m => m.StartsWith("response:UpdateFirmware:")).Select(m => m.Substring("response:UpdateFirmware:".Length)).ToArray();
            return update.Where(m => !m.StartsWith("FileDownloadProgress:")).ToArray();
        }

        [Fact]
        public void UpdateFirmwareRunsTheArchivesUpdaterWhileRemovalsAreIgnored()
        {
            Relink();
            string archive = "aw920h.zip";
            try
            {
                var server = FirmwareServer.Instance;
                // The JSON points BaseURL at the test server and names the archive, so the update
                // downloads the archive from there.
                server.Serve("/16700_42261.json", Encoding.UTF8.GetBytes($"{{\"Version\":\"1.3\",\"BaseURL\":\"{server.Url}\",\"File\":\"{archive}\"}}"));
                server.Serve("/" + archive, FirmwareServer.Zip("readme.txt", Encoding.UTF8.GetBytes("no updater")));
                CheckForUpdate();

                ClearMessages();
                _device.MessageRecived("cmd:UpdateFirmware");
                // An archive holding only readme.txt ends in UpdateError:6 after extraction.
                Assert.True(WaitForMessage("response:UpdateFirmware:UpdateError:6"));
                Assert.Equal(new[] { "FileExtractProgress:10", "FileExtractProgress:100", "UpdateError:6" }, UpdateMessages());

                server.Serve("/" + archive, FirmwareServer.Zip("Updater.exe", FirmwareServer.Updater.Value));
                ClearMessages();
                _device.MessageRecived("cmd:UpdateFirmware");
                Assert.True(WaitForMessage("response:UpdateFirmware:UpdateDone"));
                // With Updater.exe in the archive, the updater runs, reports progress 0 and 50,
                // and the update ends in UpdateDone.
                Assert.Equal(new[] { "FileExtractProgress:10", "FileExtractProgress:100", "UpdateProgress:0", "UpdateProgress:50", "UpdateDone" }, UpdateMessages());

                // The device is marked: it leaving the device file is ignored.
                int disconnected = 0;
                OnNotificationEvent onDisconnected = sender => disconnected++;
                _repository.DeviceDisconnected += onDisconnected;
                File.Write("");
                // Sleeps are used rather than WaitFor, because the test checks that no disconnect
                // happens during that time.
                Thread.Sleep(500);
                File.Write(Example);
                Thread.Sleep(500);
                Assert.Equal(0, disconnected);
                Assert.True(_device.IsConnected);

                ClearMessages();
                _device.MessageRecived("cmd:UpdateFirmwareDone");
                _repository.DeviceDisconnected -= onDisconnected;
                // The handler was removed before this check, so the disconnect must have been
                // raised while MessageRecived handled UpdateFirmwareDone; Linked then waits for
                // the headset to connect again.
                Assert.NotEqual(0, disconnected);
                Assert.True(Linked());
            }
            finally
            {
                // The test expects the downloaded archive in the temp folder under this name, and
                // deleting it in finally removes it even when an assertion fails.
                System.IO.File.Delete(Path.Combine(Path.GetTempPath(), archive));
            }
        }
    }
}
