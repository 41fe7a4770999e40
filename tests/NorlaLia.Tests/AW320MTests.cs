/*
 * Drives the AW320M mouse plug-in through the host's interfaces over simulated HID devices and
 * checks what it says and what it writes. The extern alias lets the tests name the plug-in's own
 * DeviceManager and MouseDevice types, which the battery and key-action tests cast to or call
 * directly. xUnit builds a new instance for each test, and the constructor restores the shared
 * device file to the sample, loads the repository and waits for both sample mice. It then picks
 * the wired one, sets brightness 100 and clears the log once reports settle, so each test sees
 * only the reports it causes. Dispose removes the registry key that the battery test fills.
 */
extern alias AW320M;

using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using SOLRATRA.FX.Core.Common;
using SOLRATRA.FX.Core.Constant;
using SOLRATRA.FX.Core.HID;
using SOLRATRA.FX.Core.Lighting;
using SOLRATRA.FX.Core.Macro;
using Xunit;
using AW320MDevice = AW320M::NorlaLia.Core.Common.DeviceManager;
using MouseDevice = AW320M::NorlaLia.Core.Device.MouseDevice;

namespace NorlaLia.Tests
{
    /// <summary>
    /// The AW320M mouse plug-in as the host loads it, over the sample device file: a wired mouse and
    /// one on its RF link.
    /// </summary>
    public class AW320MTests : IDisposable
    {
        /// <summary>
        /// Interface name of the sample's wired mouse; WiredWrites keeps only the log lines that
        /// begin with it, so the RF mouse's reports are left out.
        /// </summary>
        private const string WiredName = @"\\?\hid#vid_413c&pid_302a&col01#aw320m";
        // Its battery values take the place of the mouse's.
        private const string BatteryKey = @"SOFTWARE\Cyberel\System\AFXCapableDevices\2.1\{C1E1EDFD-A2C4-4D90-A902-37796680B61A}";
        /// <summary>
        /// One device file is shared by every test instance of the class, and the constructor
        /// writes the sample back into it each time, because tests such as the connection test
        /// leave it empty or changed.
        /// </summary>
        private static readonly DeviceFile File = new DeviceFile("aw320m", DeviceFile.Example("aw320m"));
        private readonly IDeviceRepository _repository;
        /// <summary>
        /// The connected manager that answers IsWireless with false; the lighting, key-action,
        /// battery and profile tests all act on it.
        /// </summary>
        private readonly IDeviceManager _wired;

        public AW320MTests()
        {
            File.Write(DeviceFile.Example("aw320m"));
            _repository = DeviceFile.Repository("NorlaLia.AW320M.dll");
            // WaitFor's result is asserted, so a plug-in that never connects both sample mice
            // fails here rather than leaving a test to run against half a setup.
            Assert.True(DeviceFile.WaitFor(() => _repository.Devices.Count(d => d.IsConnected) == 2));
            // The wired mouse is found by asking each connected manager, so no order of the
            // repository's Devices is relied on; managers that are not connected are never asked.
            _wired = _repository.Devices.First(d => d.IsConnected && Ask(d, "cmd:IsWireless").Contains("response:IsWireless:false"));
            // Brightness 100 is why the animation reports in the lighting test carry 64, the hex
            // form of 100, in their brightness byte.
            _wired.LightingManager.SetGlobalBrightnessLevel(100);
            File.SettledReports();
            // The reports of the start and of the brightness change are waited for and then
            // cleared, so WiredWrites in a test returns only that test's reports.
            File.ClearLog();
        }

        public void Dispose()
        {
            // Deleting the key in the 64-bit view of HKLM keeps the battery test's BatteryLevel
            // and BatteryCharging values from overriding the mouse's own battery report in later
            // tests; false lets Dispose pass when no test created the key.
            RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).DeleteSubKeyTree(BatteryKey, false);
        }

        /// <summary>The messages a device sends while it handles one message from the host.</summary>
        private static List<string> Ask(IDeviceManager device, string message)
        {
            // Only answers raised before MessageRecived returns are collected, because the handler
            // is removed right after the call; messages sent after that are not caught.
            var answers = new List<string>();
            OnSendMessageEvent handler = (sender, answer) => answers.Add(answer);
            device.SendMessage += handler;
            device.MessageRecived(message);
            device.SendMessage -= handler;
            return answers;
        }

        /// <summary>The wired mouse's 0x40 (write) reports since the last ClearLog, once they stop coming.</summary>
        private static string[] WiredWrites()
        {
            // SettledReports is called here only for its wait; its result is not used, and the log
            // is read instead.
            File.SettledReports();
            string prefix = WiredName + " > 00 40 ";
            // A log line WiredName + " > 00 40 03 01 00 01" yields "03 01 00 01"; lines of other
            // devices and reports with other leading bytes, such as 00 C0 requests, are dropped.
            return File.Log.Where(l => l.StartsWith(prefix)).Select(l => l.Substring(prefix.Length)).ToArray();
        }

        /// <summary>
        /// Device("conn-wired", "302a") gives the line device
        /// \\?\hid#vid_413c&amp;pid_302a#conn-wired and the line info 0x413C 0x302a 0x41 0x41 0 0,
        /// followed by each extra line, such as a reply or input line. The name ends the interface
        /// name, which is what the log and keyaction lines are matched on.
        /// </summary>
        private static string Device(string name, string pid, params string[] lines) =>
            $"device \\\\?\\hid#vid_413c&pid_{pid}#{name}\ninfo 0x413C 0x{pid} 0x41 0x41 0 0\n" + string.Concat(lines.Select(l => l + "\n"));

        [Fact]
        public void ConnectionFollowsTheRfLinkAndTheDeviceFile()
        {
            // The sender is kept so that from can tell which manager sent a message; the lock
            // guards the list between the handler adding to it and sent or from reading it.
            var messages = new List<(object Sender, string Message)>();
            OnSendMessageEvent handler = (sender, message) => { lock (messages) messages.Add((sender, message)); };
            int connected = 0, disconnected = 0;
            // These are counters rather than flags, because the sample mice leaving raise events
            // too; later checks compare against a count taken just before each step.
            _repository.DeviceConnected += s => connected++;
            _repository.DeviceDisconnected += s => disconnected++;
            // The devices below take the slots that the sample's two mice leave.
            File.Write("");
            Assert.True(DeviceFile.WaitFor(() => !_repository.Devices.Any(d => d.IsConnected)));
            // The handler goes only on the managers that exist now, so the later devices must
            // reuse these managers for their messages to reach the list.
            var devices = _repository.Devices.ToList();
            devices.ForEach(d => d.SendMessage += handler);

            string wired = Device("conn-wired", "302a");
            // The PID is written as four lower-case hex digits, the form Device puts both into the
            // interface name and after the 0x of the info line.
            string rfPid = ((int)AlienUsbId.CyberelBtUsbWiredUsbPID).ToString("x4");
            // rfDown and rfUp share the PID and differ only in the last byte that the 00 C0 09
            // request gets back: 00 here and CC in rfUp.
            string rfDown = Device("conn-rf", rfPid, "reply 00 C0 09 = 00 C0 09 00 00 00");
            string rfUp = Device("conn-rf-up", rfPid, "reply 00 C0 09 = 00 C0 09 00 00 CC");
            // Completed with a last byte and a newline, as in rfInput + "CC\n", it gives an input
            // line that the macro engine hands to the plug-in.
            string rfInput = "input 00 C0 09 00 00 ";
            bool sent(string message) { lock (messages) return messages.Any(m => m.Message == message); }
            IDeviceManager from(string message) { lock (messages) return (IDeviceManager)messages.Last(m => m.Message == message).Sender; }

            // A mouse on its RF link whose link is down is not connected, and keeps its slot when a
            // wired mouse, which is connected, comes in.
            File.Write(rfDown);
            // The plug-in sends IsWireless true for the RF mouse on its own, without a request
            // from the test, and that message is how the test finds the mouse's manager.
            Assert.True(DeviceFile.WaitFor(() => sent("response:IsWireless:true")));
            IDeviceManager rfMouse = from("response:IsWireless:true");
            // The log shows the 00 C0 09 request sent to the RF mouse, the one that rfDown's reply
            // line answers with a last byte of 00.
            Assert.Contains(File.Log, l => l.EndsWith("#conn-rf > 00 C0 09"));
            File.Write(wired + rfDown);
            Assert.True(DeviceFile.WaitFor(() => sent("response:IsWireless:false")));
            IDeviceManager wiredMouse = from("response:IsWireless:false");
            // NotSame proves that the two mice got different managers, while the RF mouse keeps
            // the manager found above.
            Assert.NotSame(rfMouse, wiredMouse);
            Assert.True(DeviceFile.WaitFor(() => wiredMouse.IsConnected));
            Assert.False(rfMouse.IsConnected);

            // While it is disconnected the macro engine hands its input reports over: only CC connects it.
            File.Write(wired + rfDown + rfInput + "33\n");
            // The 33 report reaches the plug-in's callback, which returns no key action, and
            // MacroProcessor logs this as keyaction none; the line proves the report was handed
            // over before the test checks that nothing connected.
            Assert.True(DeviceFile.WaitFor(() => File.Log.Any(l => l.EndsWith("conn-rf keyaction none"))));
            Assert.False(rfMouse.IsConnected);
            int connectedBefore = connected;
            // The 33 line is repeated because MacroProcessor counts handed-over inputs per
            // interface name: the first input was already handed over, so only the second one, CC,
            // is new.
            File.Write(wired + rfDown + rfInput + "33\n" + rfInput + "CC\n");
            // The wait needs both the RF mouse's state and a DeviceConnected raised after the
            // count was taken.
            Assert.True(DeviceFile.WaitFor(() => rfMouse.IsConnected && connected > connectedBefore));
            Assert.True(wiredMouse.IsConnected);

            // Taking either out of the device file disconnects it.
            int disconnectedBefore = disconnected;
            File.Write(wired);
            // Dropping only the RF mouse's entry disconnects it and raises DeviceDisconnected,
            // while the wired mouse, still in the file, stays connected.
            Assert.True(DeviceFile.WaitFor(() => !rfMouse.IsConnected && disconnected > disconnectedBefore));
            Assert.True(wiredMouse.IsConnected);
            File.Write("");
            Assert.True(DeviceFile.WaitFor(() => !wiredMouse.IsConnected));

            // A mouse whose RF link is up is connected from the start.
            File.Write(rfUp);
            // rfUp's reply already ends in CC, so no input report is needed; the handler is then
            // taken off the managers so it does not outlive the test.
            Assert.True(DeviceFile.WaitFor(() => _repository.Devices.Any(d => d.IsConnected)));
            devices.ForEach(d => d.SendMessage -= handler);
        }

        [Fact]
        public void BatteryMessagesFollowTheMouseAndTheRegistry()
        {
            // With the sample file and no registry values, a level request brings these five
            // answers in this order; the level 80 comes from the sample's battery reply, whose
            // last byte is 50, the hex form of 80.
            Assert.Equal(new[]
            {
                "response:GetQCBatteryChargingStatus:false", "response:EnduranceModeStarted:false",
                "response:GetBatteryLevelStatus:80", "response:NotifyBatteryStateToast:0", "response:GetBatteryChargingStatus:false",
            }, Ask(_wired, "cmd:GetBatteryLevelStatus"));

            // The registry's level takes the device's place; 3 and 10 bound the critical (2) and low (1) states.
            using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).CreateSubKey(BatteryKey))
            {
                // Each value is written and asked for at once, with no wait, so the level is read
                // from the registry on each request.
                foreach (var (level, state) in new[] { (3, 2), (4, 1), (10, 1), (11, 0) })
                {
                    key.SetValue("BatteryLevel", level);
                    var answers = Ask(_wired, "cmd:GetBatteryLevelStatus");
                    Assert.Contains("response:GetBatteryLevelStatus:" + level, answers);
                    Assert.Contains("response:NotifyBatteryStateToast:" + state, answers);
                }

                // The poll reports only what changed.
                key.SetValue("BatteryLevel", 9);
                // Calling the detector's OnTimer directly runs one poll within the call, so the
                // list holds exactly its messages. The level 9 after 11 changes both the level and
                // the toast state (0 to 1), while the charging values stay as they were and are
                // not sent.
                var polled = new List<string>();
                OnSendMessageEvent handler = (sender, message) => polled.Add(message);
                _wired.SendMessage += handler;
                ((AW320MDevice)_wired).DeviceConnectionDetector.OnTimer(null);
                _wired.SendMessage -= handler;
                Assert.Equal(new[] { "response:GetBatteryLevelStatus:9", "response:NotifyBatteryStateToast:1" }, polled);

                // A charging mouse says so, and its level no longer raises a toast once it charges.
                key.SetValue("BatteryCharging", 1);
                // The first request after charging starts still carries toast state 1 next to
                // charging true; only the request after it leaves the toast out.
                Assert.Equal(new[]
                {
                    "response:GetQCBatteryChargingStatus:false", "response:EnduranceModeStarted:false",
                    "response:GetBatteryLevelStatus:9", "response:NotifyBatteryStateToast:1", "response:GetBatteryChargingStatus:true",
                }, Ask(_wired, "cmd:GetBatteryLevelStatus"));
                Assert.DoesNotContain("response:NotifyBatteryStateToast:1", Ask(_wired, "cmd:GetBatteryLevelStatus"));
            }

            // Bytes 9 and 10 of the battery report say quick charging and endurance mode.
            File.Write(DeviceFile.Example("aw320m").Replace("01 64 00 00 00 00 50", "01 64 00 00 01 01 50"));
            // The key still holds BatteryLevel 9 and BatteryCharging 1 until Dispose deletes it,
            // so only the two flags are asserted here and not the level.
            var flagged = Ask(_wired, "cmd:GetBatteryLevelStatus");
            Assert.Contains("response:GetQCBatteryChargingStatus:true", flagged);
            Assert.Contains("response:EnduranceModeStarted:true", flagged);
        }

        [Fact]
        public void BluetoothLeMouseTakesItsBatteryFromGatt()
        {
            // The sample mice must be gone first, so that the later check for a connected manager
            // can only match the Bluetooth mouse.
            File.Write("");
            Assert.True(DeviceFile.WaitFor(() => !_repository.Devices.Any(d => d.IsConnected)));
            // The device below gets the bluetooth line, which lets lookups that accept only
            // Bluetooth devices find it. It also gets two replies: 2D, which is 45, for the 2A 19
            // request, and a C0 0A battery report whose last byte 50 is 80.
            string blePid = ((int)AlienUsbId.CyberelPurplePidBTLE).ToString("x4");
            File.Write(Device("ble", blePid, "bluetooth", "reply 2A 19 = 2D", "reply 00 C0 0A = 00 C0 0A 00 00 01 64 00 00 00 00 50"));
            // Once its start has set up the GATT provider, the level is the GATT reply's, not the C0 0A reply's (80).
            Assert.True(DeviceFile.WaitFor(() => _repository.Devices.Any(d => d.IsConnected && Ask(d, "cmd:GetBatteryLevelStatus").Contains("response:GetBatteryLevelStatus:45"))));
            // Once the GATT level is in place, a request yields the level alone and not the five
            // answers the wired mouse gives.
            Assert.Equal(new[] { "response:GetBatteryLevelStatus:45" }, Ask(_repository.Devices.First(d => d.IsConnected), "cmd:GetBatteryLevelStatus"));
        }

        [Fact]
        public void LightingSendsProfileAnimationAndSaveReports()
        {
            var lighting = _wired.LightingManager;
            // The WiredWrites calls in between only wait for each animation's reports, so the
            // three animations go out in order; the log is not cleared, so the assertion below
            // sees all six reports.
            lighting.PlayAnimation(Animations.Custom(Effect.Morph, 0xFFFF0000, 0xFF0000FF));
            WiredWrites();
            lighting.PlayAnimation(Animations.Custom(Effect.Color, 0xFF00FF00));
            WiredWrites();
            lighting.PlayAnimation(Animations.Custom(Effect.Pulse, 0xFF0000FF));
            // In 10 0C 00 03 64 01 FF 00 00 00 00 FF, 03 is the mode, 64 the brightness 100 from
            // the constructor and 01 the tempo, followed by red and blue taken from the ARGB
            // values 0xFFFF0000 and 0xFF0000FF.
            Assert.Equal(new[]
            {
                "03 01 00 01", "10 0C 00 03 64 01 FF 00 00 00 00 FF",  // profile 1, morph red to blue
                "03 01 00 01", "10 0C 00 01 64 00 00 FF",              // static green
                "03 01 00 01", "10 0C 00 05 64 01 00 00 FF",           // pulse blue
            }, WiredWrites());

            File.ClearLog();
            lighting.SetDefaultCustomAnimation(Animations.Custom(Effect.Color, 0xFFFF0000));
            // Making an animation the default sends it like a played one and then adds the save
            // report 60 07 00 2A 30 00 01.
            Assert.Equal(new[] { "03 01 00 01", "10 0C 00 01 64 00 FF", "60 07 00 2A 30 00 01" }, WiredWrites());

            // The levels 0 and 100 go out as 00 and 64, but 40 goes out as 23 (35), so the level
            // is not passed on unchanged. Each change resends the static red that was just made
            // the default, at the new brightness and with no save report.
            foreach (var (level, brightness) in new[] { (0, "00"), (40, "23"), (100, "64") })
            {
                File.ClearLog();
                Assert.Equal(Result.Success, lighting.SetGlobalBrightnessLevel(level));
                Assert.Equal(new[] { "03 01 00 01", $"10 0C 00 01 {brightness} 00 FF" }, WiredWrites());
            }

            Assert.Equal(Result.Success, lighting.GetPredefinedAnimations(out var animations));
            // ID -> the animation report that the AW320M's LightingDevice sends (mode, brightness, tempo, colours).
            var expected = new Dictionary<int, string>
            {
                [7] = "10 0C 00 02 64 01 00 FF", [8] = "10 0C 00 04 64 01", [19] = "10 0C 00 01 64 00 00 F0 F0",
                [20] = "10 0C 00 06 64 01", [21] = "10 0C 00 07 64 00 00 F0 F0", [22] = "10 0C",
            };
            // Equal compares in order, so the predefined animations must come with the IDs 7, 8,
            // 19, 20, 21 and 22 in that order.
            Assert.Equal(expected.Keys, animations.Select(a => a.ID));
            foreach (var animation in animations)
            {
                File.ClearLog();
                // Even IDs are made the default and must end with the save report; odd IDs are
                // only played. ID 22 sends nothing beyond 10 0C after the profile report.
                bool save = animation.ID % 2 == 0;
                if (save) lighting.SetDefaultPredefinedAnimation(animation);
                else lighting.PlayCustomizedPredifinedAnimation(animation);
                var reports = new[] { "03 01 00 01", expected[animation.ID] }.Concat(save ? new[] { "60 07 00 2A 30 00 01" } : new string[0]);
                Assert.Equal(reports, WiredWrites());
            }
        }

        [Fact]
        public void KeyActionsWriteTheButtonMapAndMacroSlots()
        {
            var macros = (IMacroManager2)_wired.MacroManager;
            Assert.Equal(Result.Success, macros.GetKeys(out var keys));
            // The mouse has ten buttons with the IDs 1 to 10, and the reports below address them
            // by these IDs.
            Assert.Equal(Enumerable.Range(1, 10), keys.Select(k => k.ID));
            Assert.Equal(Result.Success, macros.GetMacroCapabilites(out var capabilities));
            Assert.Equal(ActionType.Keystroke | ActionType.Macro | ActionType.TextBlock | ActionType.Custom, capabilities.SupportedActions);

            // key builds a key event for a virtual-key code; flags 1 marks the release, as in
            // key(0x41, 1) for A up.
            KeyboardEvent key(ushort vk, ushort flags = 0) => new KeyboardEvent(Guid.Empty, vk, 0, 0, flags, 0, "");
            ActionPerKey button(int id, KeyAction action) => new ActionPerKey { KeyID = id, ActionPerMode = new List<ActionPerMode> { new ActionPerMode { Macro = action } } };
            // Every macro is A down, a wait of 120 ms and A up, with MaxRepeatCount 3; only the
            // repeat option differs between buttons 5 and 8.
            KeyAction macro(RepeatOption repeat) => new SOLRATRA.FX.Core.Macro.Macro(Guid.NewGuid(), "a", ActionType.Macro, repeat, 0,
                new List<MacroEvent> { key(0x41), new TimeSpanEvent(Guid.Empty, 120), key(0x41, 1) }) { MaxRepeatCount = 3 };
            // The 78 in this report is hex for 120, the TimeSpanEvent's milliseconds.
            string aPressed120ms = "00 02 00 0C 00 00 00 01 00 04 00 78 00 01";  // two actions: A with 120 ms, then A up

            Assert.Equal(Result.Success, macros.SetKeyActions(new List<ActionPerKey>
            {
                button(9, new TextBlock(Guid.NewGuid(), "hi", ActionType.TextBlock, RepeatOption.None, 0, "hi")),
                button(4, new Keystroke(Guid.NewGuid(), "ctrl-semicolon", ActionType.Keystroke, RepeatOption.None, 0, new List<MacroEvent> { key(0x11), key(0xBA) })),
                button(5, macro(RepeatOption.None)), button(6, macro(RepeatOption.WhilePressed)),
                button(7, macro(RepeatOption.Toggle)), button(8, macro(RepeatOption.RepeatXNumberOfTimes)),
            }, false));
            var writes = WiredWrites();
            // The first write is the profile report; the keystroke's page, binding and save
            // reports follow in the order asserted below.
            Assert.Equal("03 01 00 01", writes[0]);
            // Ctrl, Ctrl+;, Ctrl, none with the 250 ms a keystroke waits by default (FA 00); the page
            // holds the header and these four (30 bytes).
            Assert.Equal(new[] { "23 1E 00 04 00 18 00 00 00 01 01 00 00 00 00 01 01 33 00 00 00 01 01 00 00 00 00 01 00 00 00 FA", "1A 07 00 04 04", "60 07 00 2A 30 00 00 01 04 04" }, writes.Skip(1).Take(3));
            // Macro pages go out as 0x1F plus the button ID, so button 4's keystroke page is 23
            // and button 5's macro page is 24. The binding report then takes a repeat suffix: none
            // without repeat, 00 E0 while pressed, 00 E1 for toggle, and 00 03 (the
            // MaxRepeatCount) for a set number of times.
            foreach (var (id, repeat) in new[] { (5, ""), (6, " 00 E0"), (7, " 00 E1"), (8, " 00 03") })
            {
                Assert.Contains($"{0x1F + id:X2} 12 {aPressed120ms}", writes);
                Assert.Contains($"1A 07 00 {id:X2} {id:X2}{repeat}", writes);
            }
            // Button 9's text block gives a binding report with nothing after the button ID.
            Assert.Contains("1A 07 00 09", writes);
            // Buttons without an action get their default function back.
            Assert.Equal(new[] { 1, 2, 3, 10 }.Select(id => $"1A 07 00 {id:X2} FF"), writes.Where(w => w.EndsWith(" FF") && w.StartsWith("1A")));

            File.ClearLog();
            // The custom actions the AW320M's MacroDevice knows: disable, sniper, then the five control keys.
            string[] custom = { MouseDevice.CustomActionDisableKeyGUID, MouseDevice.customActionSniperGUID, MouseDevice.customActionLeftClickGUID,
                                MouseDevice.customActionRightClickGUID, MouseDevice.customActionButton3GUID, MouseDevice.customActionButton4GUID, MouseDevice.customActionButton5GUID };
            // Buttons 1 to 7 get the seven custom actions in the order listed, while 8 to 10 get
            // no action and are reset with FF.
            Assert.Equal(Result.Success, macros.SetKeyActions(custom.Select((guid, i) => button(i + 1, new CustomAction(new Guid(guid), "c", new List<int>(), ""))).ToList(), false));
            // Disable sends only the button ID and sniper sends 44; each of the five click actions
            // sends 40 00 00 00 followed by a number from 01 to 05. Filtering on 1A drops the
            // profile and save reports.
            Assert.Equal(new[] { "1A 07 00 01", "1A 07 00 02 44", "1A 07 00 03 40 00 00 00 01", "1A 07 00 04 40 00 00 00 02", "1A 07 00 05 40 00 00 00 03",
                                 "1A 07 00 06 40 00 00 00 04", "1A 07 00 07 40 00 00 00 05", "1A 07 00 08 FF", "1A 07 00 09 FF", "1A 07 00 0A FF" },
                         WiredWrites().Where(w => w.StartsWith("1A")));

            // A key list with no end entry is converted once.
            var press = new MouseDevice.MacroKeyData();
            press.SetNormalKeyMake(0x41);
            var release = new MouseDevice.MacroKeyData();
            release.SetNormalKeyBreak(0x41);
            // MacroData(5, 5, 0) holds a press and a release of A and no end entry.
            var noEnd = new MouseDevice.MacroData(5, 5, 0) { _macroKeyDataList = { press, release } };
            Assert.True(MouseDevice.ConvertMacroDataToMouseMacroKeyData(noEnd, out var rows));
            // The conversion succeeds and gives one row per key entry, two here, with no row added
            // for an end entry.
            Assert.Equal(2, rows.Count);
        }

        [Fact]
        public void ProfilesAreNotSupported()
        {
            var profiles = ((IDeviceManager2)_wired).ProfileManager;
            // Every profile call answers NotSupported and leaves its out value at its default, 0
            // or null; the mouse also has no macro mode provider.
            Assert.Equal(Result.NotSupported, profiles.GetMaxNumberOfProfiles(out int count));
            Assert.Equal(0, count);
            Assert.Equal(Result.NotSupported, profiles.GetProfiles(out var list));
            Assert.Null(list);
            Assert.Equal(Result.NotSupported, profiles.SaveProfile(null));
            Assert.Null(_wired.MacroModeProvider);
        }
    }
}
