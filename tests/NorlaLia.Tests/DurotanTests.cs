/*
 * Drives the Durotan plug-in through its IDeviceManager against a keyboard simulated by a
 * DeviceFile, and checks the HID reports the plug-in writes, as hex strings read back from the
 * file, plus the messages and events it raises. The constructor, which xUnit runs once per test,
 * takes the manager from File.Connected. Tests call File.ClearLog before an action and
 * File.SettledReports after it, so each assertion sees only the reports of that action. Tests that
 * move to another simulated keyboard call File.Use before they finish, and tests that change
 * settings set them back at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using SOLRATRA.FX.Core.Common;
using SOLRATRA.FX.Core.Constant;
using SOLRATRA.FX.Core.Lighting;
using SOLRATRA.FX.Core.Macro;
using Xunit;

namespace NorlaLia.Tests
{
    /// <summary>The Durotan keyboard plug-in as the host loads it, over a simulated keyboard.</summary>
    public class DurotanTests
    {
        /// <summary>
        /// Static, so every test in the class shares one simulated keyboard built from the durotan
        /// example content.
        /// </summary>
        private static readonly DeviceFile File = new DeviceFile("durotan", DeviceFile.Example("durotan"));
        private readonly IDeviceManager _device;

        public DurotanTests()
        {
            _device = File.Connected("NorlaLia.Durotan.dll");
        }

        /// <summary>
        /// Builds a sequence with one action at full brightness and a Duration of 1 on the given
        /// LED IDs, the same IDs GetLeds reports.
        /// </summary>
        private static Sequence Sequence(PlayOnEvent playOnEvent, Effect effect, int[] leds, params uint[] colors) =>
            new Sequence { PlayOnEvent = playOnEvent, LEDs = leds.ToList(), Actions = new List<LightingAction> { new LightingAction { Effect = effect, Brightness = 100, Color = colors, Duration = 1 } } };

        private static Animation Custom(params Sequence[] sequences) => new Animation(1, "custom") { Sequence = sequences.ToList() };

        /// <summary>
        /// Subscribes before any command is sent, so no response is missed; the handler takes a
        /// lock on the list, and Has takes the same lock while reading it.
        /// </summary>
        private List<string> Messages()
        {
            var messages = new List<string>();
            _device.SendMessage += (sender, message) => { lock (messages) messages.Add(message); };
            return messages;
        }

        /// <summary>
        /// Polls through DeviceFile.WaitFor with 20000 as its limit and gives false if the message
        /// never arrives, so the caller's Assert.True fails instead of hanging.
        /// </summary>
        private static bool Has(List<string> messages, string message) => DeviceFile.WaitFor(() => { lock (messages) return messages.Contains(message); }, 20000);

        [Fact]
        public void LightingSendsLedMacroKeyAndWholeKeyboardReports()
        {
            var lighting = _device.LightingManager;
            // WASD red at rest, the Alien head pulsing blue on a key press, the light bar morphing from
            // red to blue; the other LEDs go dark.
            var animation = Custom(Sequence(PlayOnEvent.Static, Effect.Color, new[] { 16 }, 0xFFFF0000), Sequence(PlayOnEvent.OnKeyPress, Effect.Pulse, new[] { 20 }, 0xFF0000FF),
                Sequence(PlayOnEvent.Static, Effect.Morph, new[] { 21 }, 0xFFFF0000, 0xFF0000FF));
            lighting.PlayAnimation(animation);
            // The animation yields 16 reports, and only a few of them are checked by index.
            var reports = File.SettledReports();
            Assert.Equal(16, reports.Length);
            Assert.Equal("00 40 10 0F 00 01 00 03 00 FF 01 00 00 00 00 00 00 0F 09", reports[0]);
            Assert.Equal("00 40 10 0F 00 01 00 08 00 01 01 FF 00 00 00 00 00 0F 09", reports[2]);
            Assert.Equal("00 40 10 0F 00 01 00 00 04 FF 01 00 00 FF 00 00 00 0F 09 02", reports[6]);
            Assert.Equal("00 40 10 0F 00 01 00 00 18 03 02 FF 00 00 00 00 FF 0F 09", reports[7]);
            Assert.Equal("00 40 10 0F 00 01 01 08 00 FF 01 FF 00 00 00 00 00 0F 09", reports[10]);
            Assert.Equal("00 40 10 0F 00 01 01 00 04 05 01 00 00 FF 00 00 00 0F 09 02", reports[14]);

            lighting.GetPredefinedAnimations(out var animations);
            // ID -> mode and colour mode; all but 7 and 8 light the whole keyboard (zones 1FFF).
            var modes = new Dictionary<int, string>
            {
                [7] = "03 00 02 01", [8] = "03 00 04 03", [19] = "FF 1F 01 01 00 F0 F0", [30] = "FF 1F 07 01", [31] = "FF 1F 07 02", [32] = "FF 1F 07 03",
                [33] = "FF 1F 08 01", [34] = "FF 1F 08 02", [35] = "FF 1F 08 03", [36] = "FF 1F 09 01", [37] = "FF 1F 09 02", [38] = "FF 1F 09 03",
                [39] = "FF 1F 0A 01", [40] = "FF 1F 0A 02", [41] = "FF 1F 0A 03", [42] = "FF 1F 0B 01", [43] = "FF 1F 0C 03",
            };
            // The predefined IDs must match the keys of the table, in the same order.
            Assert.Equal(modes.Keys, animations.Select(a => a.ID));
            foreach (var predefined in animations)
            {
                File.ClearLog();
                // Each predefined animation is aimed at LED 14 before it is sent.
                predefined.LEDs = new List<int> { 14 };
                // Even IDs go through PlayCustomizedPredifinedAnimation and odd ones through
                // SetDefaultPredefinedAnimation, so both paths get exercised: ID 30 is played, ID
                // 31 is set as the default.
                if (predefined.ID % 2 == 0) lighting.PlayCustomizedPredifinedAnimation(predefined);
                else lighting.SetDefaultPredefinedAnimation(predefined);
                reports = File.SettledReports(100);
                // IDs below 19, here 7 and 8, write 16 reports; the whole-keyboard modes write 2.
                Assert.Equal(predefined.ID < 19 ? 16 : 2, reports.Length);
                // Only the start of the first report is compared: the common header followed by
                // the mode bytes from the table.
                Assert.StartsWith("00 40 10 0F 00 01 00 " + modes[predefined.ID], reports[0]);
            }

            File.ClearLog();
            lighting.SetDefaultCustomAnimation(animation);
            // Setting the custom animation as the default must produce the same WASD report that
            // PlayAnimation wrote at index 2.
            Assert.Contains("00 40 10 0F 00 01 00 08 00 01 01 FF 00 00 00 00 00 0F 09", File.SettledReports());

            File.ClearLog();
            lighting.SetColorsForMacroModes(new uint[] { 0xFF110000, 0xFF002200, 0xFF000033 });
            // The alpha byte is dropped and the three colours are packed into one report, so
            // 0xFF110000 appears as 11 00 00.
            Assert.Equal(new[] { "00 40 12 0A 00 01 11 00 00 00 22 00 00 00 33" }, File.SettledReports());

            // Global brightness replays the last animation, dimmed (level 2) or full (level 9), then
            // turns the whole keyboard off or on.
            foreach (var (level, ledLevel, whole) in new[] { (0, "02", "00 40 13 02 00 01"), (100, "09", "00 40 13 02 00 01 09") })
            {
                File.ClearLog();
                // Level 0 expects the dimmed form and level 100 the full one; each is checked on
                // the WASD report at index 2 and on the last report.
                lighting.SetGlobalBrightnessLevel(level);
                reports = File.SettledReports();
                Assert.Equal("00 40 10 0F 00 01 00 08 00 01 01 FF 00 00 00 00 00 0F " + ledLevel, reports[2]);
                Assert.Equal(whole, reports.Last());
            }
        }

        [Fact]
        public void AllKeysAreOneWholeKeyboardSettingAndThe13ZonesTakeOneReport()
        {
            var lighting = _device.LightingManager;
            lighting.PlayAnimation(Custom(Sequence(PlayOnEvent.Static, Effect.Color, new[] { 14, 15, 16, 17, 18, 19, 20, 21, 28 }, 0xFFFF0000)));
            // The nine LEDs in one sequence collapse into the single whole-keyboard setting, one
            // report per pass, rather than one report per LED.
            Assert.Equal(new[] { "00 40 10 0F 00 01 00 FF 1F 01 01 FF 00 00 00 00 00 0F 09", "00 40 10 0F 00 01 01 FF 1F FF 01 FF 00 00 00 00 00 0F 09" }, File.SettledReports());
            // Two keys after all of them are each written too (each on its own in both passes).
            File.ClearLog();
            lighting.PlayAnimation(Custom(Sequence(PlayOnEvent.Static, Effect.Color, new[] { 14, 15, 16, 17, 18, 19, 20, 21, 28 }, 0xFFFF0000),
                Sequence(PlayOnEvent.Static, Effect.Color, new[] { 16, 20 }, 0xFF0000FF)));
            // Two passes of three reports each: the whole keyboard, then key 16 and key 20 on
            // their own.
            Assert.Equal(6, File.SettledReports().Length);

            // The host message switches the keyboard to 13 zones; the LED list is polled until it
            // holds 14 entries, 13 zones plus LED 28, because the change lands asynchronously.
            _device.MessageRecived("cmd:Is13ZonesChanged:true");
            Assert.True(DeviceFile.WaitFor(() => _device.LightingManager.GetLeds(out var leds) == Result.Success && leds.Count == 14));
            File.ClearLog();
            lighting.PlayAnimation(Custom(Sequence(PlayOnEvent.Static, Effect.Color, new[] { 4, 10 }, 0xFFFF0000)));
            // Builds the entries for zones from through to, each as the zone number in two hex
            // digits and three zero colour bytes; others(1, 3) gives " 01 00 00 00 02 00 00 00 03
            // 00 00 00".
            string others(int from, int to) => string.Concat(Enumerable.Range(from, to - from + 1).Select(z => $" {z:X2} 00 00 00"));
            // All 13 zones travel in one report, with zones 4 and 10 red and the others dark.
            Assert.Equal(new[] { "00 40 11 37 00 01 09 0D" + others(1, 3) + " 04 FF 00 00" + others(5, 9) + " 0A FF 00 00" + others(11, 12) + " 0D" }, File.SettledReports());

            File.ClearLog();
            lighting.PlayAnimation(Custom(Sequence(PlayOnEvent.Static, Effect.Color, Enumerable.Range(1, 13).Concat(new[] { 28 }).ToArray(), 0xFF00FF00)));
            // Every zone and LED 28 lit green still take a single report.
            Assert.Equal(new[] { "00 40 11 37 00 01 09 0D" + string.Concat(Enumerable.Range(1, 12).Select(z => $" {z:X2} 00 FF 00")) + " 0D 00 FF" }, File.SettledReports());

            // Back to the 9-LED layout, so later tests see the standard LEDs.
            _device.MessageRecived("cmd:Is13ZonesChanged:false");
            Assert.True(DeviceFile.WaitFor(() => _device.LightingManager.GetLeds(out var leds) == Result.Success && leds.Count == 9));
        }

        [Fact]
        public void SettingsSendKeyStatusAndSleepReports()
        {
            var settings = _device.SettingsManager;
            // Game mode locks the Win key (on by default) and the Tab key, on each of the three profiles.
            settings.ApplySettings(new Dictionary<string, string> { ["GameMode"] = "true", ["LockTabKey"] = "true" });
            // One report per profile 1 to 3, identical apart from the profile byte.
            Assert.Equal(new[] { 1, 2, 3 }.Select(p => $"00 40 02 14 00 0{p} 06 02 01 E3 03 00 E1 04 01 2B 05 00 E2 06 00 E6 07 00 65"), File.SettledReports());

            File.ClearLog();
            settings.ApplySettings(new Dictionary<string, string> { ["PollingRateDelay"] = "true", ["PollingRateDelaySelectedIndex"] = "2" });
            // The polling rate change sends two reports in this order.
            Assert.Equal(new[] { "00 C0 01 06", "00 40 01 06 00 01 00 00 00 00 03" }, File.SettledReports());

            File.ClearLog();
            settings.ApplySettings(new Dictionary<string, string> { ["SleepTimer"] = "true", ["SleepTimerSelectedIndex"] = "1" });
            Assert.Equal(new[] { "00 40 03 02 00 02 01" }, File.SettledReports());

            // The Alien head key loses its lighting toggle.
            File.ClearLog();
            settings.ApplySettings(new Dictionary<string, string> { ["ToggleKeyboardLighting"] = "false" });
            // As with game mode, the change is written once for each of the three profiles.
            Assert.Equal(new[] { 1, 2, 3 }.Select(p => $"00 40 02 05 00 0{p} 01 01 01 F0"), File.SettledReports());

            // Every setting changed above is restored, and the call waits until its reports have
            // settled before the test ends.
            settings.ApplySettings(new Dictionary<string, string> { ["GameMode"] = "false", ["LockTabKey"] = "false", ["PollingRateDelay"] = "false", ["SleepTimer"] = "false", ["ToggleKeyboardLighting"] = "true" });
            File.SettledReports();
        }

        [Fact]
        public void KeyGroupingAnd13ZonesChangeTheConfiguration()
        {
            var messages = Messages();
            var changes = new List<ConfigElement>();
            _device.ConfigurationChanged += (sender, element) => { lock (changes) changes.Add(element); };
            // Returns null when GetLeds fails, so the ?.First() further down gives null instead of
            // throwing while the layout is changing.
            int[] ledIds() => _device.LightingManager.GetLeds(out var leds) == Result.Success ? leds.Select(l => l.ID).ToArray() : null;

            _device.SettingsManager.ApplySettings(new Dictionary<string, string> { ["IsStandardKeyGrouping"] = "false" });
            Assert.True(Has(messages, "response:ConfigurationChanged:2"));
            Assert.Equal(new[] { 22, 23, 24, 19, 20, 21, 28 }, ledIds());
            _device.SettingsManager.ApplySettings(new Dictionary<string, string> { ["Is13Zones"] = "true" });
            Assert.True(Has(messages, "response:ConfigurationChanged:3"));
            // With 13 zones on, the LEDs are zones 1 to 13 followed by LED 28.
            Assert.Equal(Enumerable.Range(1, 13).Concat(new[] { 28 }), ledIds());

            // The host's messages do the same, back to the standard grouping.
            _device.MessageRecived("cmd:Is13ZonesChanged:false");
            // Waits until the grouped layout, which starts with LED 22, is back.
            Assert.True(DeviceFile.WaitFor(() => ledIds()?.First() == 22));
            _device.MessageRecived("cmd:IsStandardKeyGroupingChanged:true");
            Assert.True(Has(messages, "response:ConfigurationChanged:1"));
            Assert.Equal(new[] { 14, 15, 16, 17, 18, 19, 20, 21, 28 }, ledIds());
            // The four configuration responses must arrive in exactly this order, one for each
            // change.
            Assert.Equal(new[] { "response:ConfigurationChanged:2", "response:ConfigurationChanged:3", "response:ConfigurationChanged:2", "response:ConfigurationChanged:1" }, messages.Where(m => m.Contains("Configuration")));
            // Each change also raises ConfigurationChanged once, always with
            // ConfigElement.Configuration.
            Assert.Equal(Enumerable.Repeat(ConfigElement.Configuration, 4), changes);
        }

        [Fact]
        public void HardwareKeysReachTheMacroEngine()
        {
            // next is the mode after the current one, wrapping from 2 to 0; changedTo stays -1
            // until ModeChanged fires.
            int mode = _device.MacroModeProvider.CurrentMode, next = (mode + 1) % 3, changedTo = -1;
            _device.MacroModeProvider.ModeChanged += (sender, newMode) => changedTo = newMode;
            KeyAction macro(int m) => new Macro(Guid.NewGuid(), "m" + m, ActionType.Macro, RepeatOption.None, 0, new List<MacroEvent>());
            // Key ID 4 gets one macro per mode 0 to 2, named m0 to m2, so the log shows which
            // mode's macro ran.
            var m1 = new ActionPerKey { KeyID = 4, ActionPerMode = Enumerable.Range(0, 3).Select(m => new ActionPerMode { ModeID = m, Macro = macro(m) }).ToList() };
            Assert.Equal(Result.Success, _device.MacroManager.SetKeyActions(new List<ActionPerKey> { m1 }, false));
            _device.SettingsManager.ApplySettings(new Dictionary<string, string> { ["ToggleGameMode"] = "true" });
            File.SettledReports();

            // The keyboard now says it is in profile 2, and its keys are pressed, each followed by its
            // break: the macro mode key, M1, the Alien key; then the Alien key and the profile switch key.
            string press(string key) => $"input 00 {key} 00 00 00\ninput 00 00 00 00 00\n";
            string gameMode(string locked) => $"00 40 02 14 00 01 06 02 {locked} E3 03 00 E1 04 00 2B 05 00 E2 06 00 E6 07 00 65";
            // The copied keyboard differs from the example in one report and ends with the three
            // key presses.
            string content = DeviceFile.Example("durotan").Replace("00 C0 01 06 00 01", "00 C0 01 06 00 02") + press("20") + press("01") + press("40");
            var keys = new DeviceFile("durotan-keys", content);
            // Waits until the plug-in writes the game-mode report with the locked value 01 to the
            // new keyboard.
            Assert.True(DeviceFile.WaitFor(() => keys.Reports.Contains(gameMode("01"))));
            Assert.Equal(next, changedTo);
            // The macro of the mode switched to must show up exactly twice in the keyboard's log.
            Assert.Equal(2, keys.Log.Count(l => l.EndsWith(" keyaction Macro m" + next)));

            // Rewriting the content with two more presses makes the keyboard replay them after
            // those already played.
            keys.Write(content + press("40") + press("80"));
            Assert.True(DeviceFile.WaitFor(() => keys.Reports.Contains(gameMode("00")) && keys.Reports.Contains("00 40 01 06 00 01")));

            // Switches back to the shared keyboard, so the setting is restored on it.
            File.Use();
            _device.SettingsManager.ApplySettings(new Dictionary<string, string> { ["ToggleGameMode"] = "false" });
            File.SettledReports();
        }

        [Fact]
        public void MacroKeysAndCapabilitiesFollowTheFirmware()
        {
            // The cast reaches GetKeys and GetMacroCapabilites, which the manager exposes through
            // IMacroManager2.
            var macros = (IMacroManager2)_device.MacroManager;
            Assert.Equal(Result.Success, macros.GetKeys(out var keys));
            Assert.Equal(new[] { "M1", "M2", "M3", "M4", "M5" }, keys.Select(k => k.Name));
            Assert.Equal(new[] { 4, 5, 6, 7, 8 }, keys.Select(k => k.ID));
            // Checks the supported actions each time and reports whether all three repetition
            // kinds are offered.
            bool repeats()
            {
                Assert.Equal(Result.Success, macros.GetMacroCapabilites(out var capabilities));
                Assert.Equal(ActionType.Macro | ActionType.POLL_MACRO, capabilities.SupportedActions);
                return capabilities.RepetitionCaps.KeyPress && capabilities.RepetitionCaps.Toggling && capabilities.RepetitionCaps.RepeatXNumberOfTimes;
            }
            Assert.True(repeats());
            // An empty list of key actions is accepted.
            Assert.Equal(Result.Success, macros.SetKeyActions(new List<ActionPerKey>(), false));

            // A keyboard with firmware 0044 repeats no macro.
            new DeviceFile("durotan-0044", DeviceFile.Example("durotan").Replace("REV_0045", "REV_0044").Replace("#durotan", "#durotan-0044"));
            // The plug-in must reconnect and, with that firmware, offer no repetition.
            Assert.True(DeviceFile.WaitFor(() => _device.IsConnected && !repeats()));
            File.Use();
            // On the shared keyboard with firmware 0045 the repetition kinds come back.
            Assert.True(DeviceFile.WaitFor(() => _device.IsConnected && repeats()));
        }

        [Fact]
        public void MessagesReportFirmwareUpdateAndReset()
        {
            var messages = Messages();
            _device.MessageRecived("cmd:GetCurrentFirmwareVersion");
            Assert.True(Has(messages, "response:GetCurrentFirmwareVersion:0045"));
            _device.MessageRecived("cmd:ResetDevice");
            Assert.True(Has(messages, "response:ResetDevice"));
            // A reset writes exactly one report.
            Assert.Equal(new[] { "00 40 04" }, File.Reports);

            // The keyboard's VID and PID in decimal name its firmware metadata; the archive holds the updater.
            var server = FirmwareServer.Instance;
            // Serves version 46, which the plug-in reports as 0046, with the archive under the
            // same server's URL.
            server.Serve("/1266_5734.json", Encoding.UTF8.GetBytes($"{{\"Version\":\"46\",\"BaseURL\":\"{server.Url}\",\"File\":\"durotan.zip\"}}"));
            server.Serve("/durotan.zip", FirmwareServer.Zip("updater.exe", FirmwareServer.Updater.Value));
            _device.MessageRecived("cmd:CheckForUpdate");
            Assert.True(Has(messages, "response:CheckForUpdateDone"));
            Assert.Contains("response:NewFirmwareVersion:0046", messages);
            _device.MessageRecived("cmd:UpdateFirmware");
            Assert.True(Has(messages, "response:UpdateFirmware:UpdateDone"));
            // Download progress messages are left out, and the remaining update messages must
            // match this list in order.
            Assert.Equal(new[] { "response:UpdateFirmware:FileExtractProgress:10", "response:UpdateFirmware:FileExtractProgress:100", "response:UpdateFirmware:UpdateProgress:0", "response:UpdateFirmware:UpdateProgress:50", "response:UpdateFirmware:UpdateDone" },
                messages.Where(m => m.StartsWith("response:UpdateFirmware:") && !m.Contains("FileDownload")));

            // The host tells the update is over: the keyboard is found anew.
            _device.MessageRecived("cmd:UpdateFirmwareDone");
            // The update is over once the plug-in reports the keyboard connected again.
            Assert.True(DeviceFile.WaitFor(() => _device.IsConnected));
        }
    }
}
