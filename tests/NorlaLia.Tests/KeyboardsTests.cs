/*
 * Runs the same checks on the three keyboard plug-ins, loaded side by side from one combined
 * device file that holds all three sample keyboards. Each theory case connects one plug-in through
 * Keyboard, which remembers that plug-in's lower-case name. Reports then waits for the log to
 * settle and keeps only the lines that keyboard wrote, with the "#name > " marker stripped.
 * Expected reports are built as strings, some from the perKey template or the packed predefined
 * specs, and compared in order. The macro test swaps in a changed copy of the file and restores
 * the shared one at the end.
 */
extern alias Martell;
extern alias Tully;
extern alias TullyRGB;

using System;
using System.Collections.Generic;
using System.Linq;
using NorlaLia_Common;
using SOLRATRA.FX.Core.Common;
using SOLRATRA.FX.Core.Constant;
using SOLRATRA.FX.Core.Lighting;
using SOLRATRA.FX.Core.Macro;
using Xunit;

namespace NorlaLia.Tests
{
    /// <summary>
    /// The Martell, Tully and TullyRGB keyboard plug-ins as the host loads them, over their three sample
    /// device files in one: each job is one theory over the three, which take the same paths (the Martell's
    /// LightingDevice for the Martell and the TullyRGB, the Tully's own for the Tully).
    /// </summary>
    public class KeyboardsTests
    {
        /// <summary>
        /// The three samples are joined, so all three keyboards are present whichever plug-in a
        /// case loads.
        /// </summary>
        private static readonly string Examples = DeviceFile.Example("martell") + DeviceFile.Example("tully") + DeviceFile.Example("tullyrgb");
        private static readonly DeviceFile File = new DeviceFile("keyboards", Examples);
        private string _name;

        /// <summary>The plug-in's connected keyboard, once the reports of its start have stopped.</summary>
        private IDeviceManager Keyboard(string dll)
        {
            // For example, NorlaLia.TullyRGB.dll gives tullyrgb. Reports and the macro test both
            // depend on this name.
            _name = dll.Split('.')[1].ToLower();
            return File.Connected(dll);
        }

        /// <summary>The reports written to this keyboard's lighting interface since the last ClearLog, once they stop coming.</summary>
        private string[] Reports()
        {
            // Waits for the log to go quiet first. Its result is not used because it mixes the
            // lines of all three devices.
            File.SettledReports();
            string prefix = "#" + _name + " > ";
            // The marker must be followed directly by " > ", so filtering on "#tully > " never
            // matches a TullyRGB line, whose marker is "#tullyrgb > ".
            return File.Log.Where(l => l.Contains(prefix)).Select(l => l.Substring(l.IndexOf(prefix) + prefix.Length)).ToArray();
        }

        /// <summary>
        /// Builds one sequence over the given LEDs with a single action. The animation ID is always
        /// 1.
        /// </summary>
        private static Animation Custom(IEnumerable<int> leds, Effect effect, int brightness, int tempo, uint color) =>
            new Animation(1, "custom")
            {
                Sequence = new List<Sequence> { new Sequence { LEDs = leds.ToList(), Actions = new List<LightingAction> { new LightingAction { Effect = effect, Brightness = brightness, Color = new[] { color }, Tempo = tempo } } } }
            };

        [Theory]
        [InlineData("NorlaLia.Martell.dll", "0x1830")]
        [InlineData("NorlaLia.Tully.dll", "0x1831")]
        [InlineData("NorlaLia.TullyRGB.dll", "0x1968")]
        public void EachPluginTakesOnlyTheLightingInterfaceOfItsKeyboard(string dll, string pid)
        {
            Keyboard(dll);
            // The file holds all three keyboards, yet each plug-in must connect only its own,
            // which is identified here by PID.
            var connected = DeviceFile.Repository(dll).Devices.Where(d => d.IsConnected).ToList();
            Assert.Single(connected);
            Assert.Equal(pid, connected[0].PID);
            // Connected already set 100 and cleared the log, so this repeated level must still
            // send one report rather than be skipped.
            connected[0].LightingManager.SetGlobalBrightnessLevel(100);
            Assert.Equal(new[] { "00 40 13 02 00 01 09" }, Reports());
        }

        [Theory]
        [InlineData("NorlaLia.Martell.dll", "FF 00 00", "00 00 FF")]
        [InlineData("NorlaLia.Tully.dll", "FF 00 00", "00 00 FF")]
        [InlineData("NorlaLia.TullyRGB.dll", "FF 00 00", "00 00 FF")]
        public void CustomAnimationsSendPerKeyAndWholeKeyboardReports(string dll, string red, string blue)
        {
            var lighting = Keyboard(dll).LightingManager;
            lighting.GetLeds(out var leds);
            int[] wasd = { 47, 67, 68, 69 };
            // Builds the per-key report for the four WASD LEDs. The save digit follows "00 01 0",
            // and each LED is written in two hex digits, so 47, 67, 68 and 69 become 2F, 43, 44
            // and 45, joined by 00.
            string perKey(int save) => $"00 40 14 37 00 01 0{save} 04 " + string.Join(" 00 ", wasd.Select(led => $"{led:X2} 00 01 01 {red} 00 00 00 08 0A"));

            // WASD red, played then saved; every LED pulsing blue at half brightness, slowly.
            lighting.PlayAnimation(Custom(wasd, Effect.Color, 100, 1, 0xFFFF0000));
            lighting.SetDefaultCustomAnimation(Custom(wasd, Effect.Color, 100, 1, 0xFFFF0000));
            lighting.SetDefaultCustomAnimation(Custom(leds.Select(l => l.ID), Effect.Pulse, 50, 0, 0xFF0000FF));
            // Playing and then saving the same red WASD give perKey(0) and then perKey(1). The
            // all-LED blue pulse is sent as a single whole-keyboard 00 40 15 report instead of per
            // key.
            Assert.Equal(new[] { perKey(0), perKey(1), $"00 40 15 0E 00 01 00 05 01 {blue} 00 00 00 18 05" }, Reports());

            // A per-key sequence after a whole-keyboard (key press) one in the same animation is sent per key.
            File.ClearLog();
            var twoSequences = Custom(wasd, Effect.Color, 100, 1, 0xFFFF0000);
            // Insert at 0 puts a blue copy first. Marked OnKeyPress, it goes out as a
            // whole-keyboard report, and the red sequence after it still goes per key.
            twoSequences.Sequence.Insert(0, Custom(wasd, Effect.Color, 100, 1, 0xFF0000FF).Sequence[0]);
            twoSequences.Sequence[0].PlayOnEvent = PlayOnEvent.OnKeyPress;
            lighting.PlayAnimation(twoSequences);
            var sent = Reports();
            Assert.Equal(2, sent.Length);
            Assert.StartsWith("00 40 15", sent[0]);
            Assert.Equal(perKey(0), sent[1]);

            // Behind 104 keys (26 reports), the pending WASD play is dropped for its repeat; the save stays.
            File.ClearLog();
            lighting.PlayAnimation(Custom(leds.Select(l => l.ID).Where(id => id != 7), Effect.Color, 100, 1, 0xFFFF0000));
            lighting.PlayAnimation(Custom(wasd, Effect.Color, 100, 1, 0xFFFF0000));
            lighting.PlayAnimation(Custom(wasd, Effect.Color, 100, 1, 0xFFFF0000));
            lighting.SetDefaultCustomAnimation(Custom(wasd, Effect.Color, 100, 1, 0xFFFF0000));
            var reports = Reports();
            // Twenty-six reports for the first animation, one for the remaining WASD play and one
            // for the save make 28. The last two are that play and the save, in that order.
            Assert.Equal(28, reports.Length);
            Assert.Equal(new[] { perKey(0), perKey(1) }, reports.Skip(26));
        }

        /// <summary>
        /// What each predefined animation that the plug-in plays sends, in the plug-in's order: K for a per-key report, W for a
        /// whole-keyboard one, then its mode, colour mode, first colour and tempo.
        /// </summary>
        private const string MartellPredefined = "K 00 01 00 FF 00 0F|K 02 01 00 FF 00 1C|K 04 03 00 FF 00 19|K 13 01 00 FF 00 08|W 0D 01 00 FF 00 08|W 0E 03 00 FF 00 08|W 08 01 00 FF 00 08|" +
                                                 "W 09 01 00 FF 00 08|W 11 01 00 FF 00 19|W 12 03 00 FF 00 19|W 0F 01 00 FF 00 04|W 10 01 00 FF 00 08|W 06 01 00 F0 F0 0F";
        /// <summary>
        /// The Tully has nine predefined animations against the Martell's thirteen. Its first one
        /// ends in tempo 08 where the Martell's ends in 0F.
        /// </summary>
        private const string TullyPredefined = "K 00 01 00 FF 00 08|K 02 01 00 FF 00 1C|K 13 01 00 FF 00 08|W 0D 01 00 FF 00 08|W 08 01 00 FF 00 08|" +
                                               "W 09 01 00 FF 00 08|W 11 01 00 FF 00 19|W 0F 01 00 FF 00 04|W 10 01 00 FF 00 08";

        [Theory]
        [InlineData("NorlaLia.Martell.dll", MartellPredefined, new[] { 0, 7, 8, 9, 10, 11, 12, 14, 15, 16, 17, 18, 19 })]
        [InlineData("NorlaLia.Tully.dll", TullyPredefined, new[] { 0, 7, 9, 10, 12, 14, 15, 17, 18 })]
        [InlineData("NorlaLia.TullyRGB.dll", MartellPredefined, new[] { 0, 7, 8, 9, 10, 11, 12, 14, 15, 16, 17, 18, 19 })]
        public void PredefinedAnimationsSendTheirModeTempoDirectionAndColours(string dll, string expected, int[] ids)
        {
            var lighting = Keyboard(dll).LightingManager;
            Assert.Equal(Result.Success, lighting.GetPredefinedAnimations(out var animations));
            // Zip below pairs specs with animations by position, so this order check also fixes
            // which spec belongs to which ID.
            Assert.Equal(ids, animations.Select(a => a.ID));

            // Each on its own key (20 + ID), green, right to left; the odd ones saved.
            foreach (var predefined in animations)
            {
                // LED 20 + ID gives each animation its own key. ID 19, for example, goes on LED
                // 39, which is written 27 in a per-key report.
                predefined.LEDs = new List<int> { 20 + predefined.ID };
                predefined.Colors = new[] { 0xFF00FF00 };
                predefined.Direction = Direction.RightToLeft;
                if (predefined.ID % 2 == 0) lighting.PlayCustomizedPredifinedAnimation(predefined);
                else lighting.SetDefaultPredefinedAnimation(predefined);
            }
            // The letter picks the form. Substring(2, 14) takes the fourteen characters after the
            // letter and Substring(17) the tempo byte. So "W 0D 01 00 FF 00 08" becomes 00 40 15
            // 0E 00 01 00 0D 01 00 FF 00 00 00 00 08 0A 00 02. In a K report the digit after "00
            // 01 0" is ID % 2, which is 1 for the saved odd IDs.
            var reports = expected.Split('|').Zip(animations, (spec, predefined) => spec[0] == 'W'
                ? $"00 40 15 0E 00 01 00 {spec.Substring(2, 14)} 00 00 00 {spec.Substring(17)} 0A 00 02"
                : $"00 40 14 10 00 01 0{predefined.ID % 2} 01 {20 + predefined.ID:X2} 00 {spec.Substring(2, 14)} 00 00 00 {spec.Substring(17)} 0A");
            Assert.Equal(reports, Reports());
        }

        [Theory]
        [InlineData("NorlaLia.Martell.dll")]
        [InlineData("NorlaLia.Tully.dll")]
        [InlineData("NorlaLia.TullyRGB.dll")]
        public void GlobalBrightnessSetsTheWholeKeyboardLevel(string dll)
        {
            var lighting = Keyboard(dll).LightingManager;
            // Each of the three levels sends one report, and they are compared in the order set.
            foreach (int level in new[] { 0, 40, 100 }) Assert.Equal(Result.Success, lighting.SetGlobalBrightnessLevel(level));
            Assert.Equal(new[] { "00 40 13 02 00 01", "00 40 13 02 00 01 03", "00 40 13 02 00 01 09" }, Reports());
        }

        [Theory]
        [InlineData("NorlaLia.Martell.dll", KeyboardType.Pulsar)]
        [InlineData("NorlaLia.Tully.dll", KeyboardType.Unknown)]
        [InlineData("NorlaLia.TullyRGB.dll", KeyboardType.Vitron)]
        public void SettingsAndMessagesGoThroughTheKeyboardSettings(string dll, KeyboardType keyboardType)
        {
            var device = Keyboard(dll);
            // All three plug-ins define NorlaLia.Core.Common.DeviceManager, so the extern aliases
            // tell the types apart. A device that is neither the Martell's nor the Tully's type is
            // cast to the TullyRGB one.
            var type = device is Martell::NorlaLia.Core.Common.DeviceManager martell ? martell.SettingsDevice.KeyboardType
                : device is Tully::NorlaLia.Core.Common.DeviceManager tully ? tully.SettingsDevice.KeyboardType
                : ((TullyRGB::NorlaLia.Core.Common.DeviceManager)device).SettingsDevice.KeyboardType;
            Assert.Equal(keyboardType, type);

            // Game mode locks the Win key (on by default) and the Tab key, on each of the three profiles.
            device.SettingsManager.ApplySettings(new Dictionary<string, string> { ["GameMode"] = "true", ["LockTabKey"] = "true" });
            // One settings report goes to each of profiles 1 to 3, with the profile number as the
            // digit after "00 0".
            Assert.Equal(new[] { 1, 2, 3 }.Select(p => $"00 40 02 14 00 0{p} 06 02 01 E3 03 00 E1 04 01 2B 05 00 E2 06 00 E6 07 00 65"), Reports());
            // Its reports are settled and cleared below, so they do not reach the message checks.
            device.SettingsManager.ApplySettings(new Dictionary<string, string> { ["GameMode"] = "false", ["LockTabKey"] = "false" });

            var messages = new List<string>();
            // The handler locks the list because SendMessage can be raised off the test thread, as
            // the firmware timer shows. The final check takes the same lock.
            device.SendMessage += (sender, message) => { lock (messages) messages.Add(message); };
            File.SettledReports();
            File.ClearLog();
            device.MessageRecived("cmd:GetCurrentFirmwareVersion");
            device.MessageRecived("cmd:ResetDevice");
            // Only the reset writes to the device. The version query is answered with no report.
            Assert.Equal(new[] { "00 40 04" }, Reports());
            // The firmware check on the plug-in's timer may answer too.
            lock (messages) Assert.Equal(new[] { "response:GetCurrentFirmwareVersion:0102", "response:ResetDevice" }, messages.Where(m => m != "response:CheckForUpdateDone"));
        }

        [Theory]
        [InlineData("NorlaLia.Martell.dll")]
        [InlineData("NorlaLia.Tully.dll")]
        [InlineData("NorlaLia.TullyRGB.dll")]
        public void MKeysPlayTheMacroOfTheModeThatTheMacroModeKeySets(string dll)
        {
            var device = Keyboard(dll);
            var macros = (IMacroManager2)device.MacroManager;
            Assert.Equal(Result.Success, macros.GetKeys(out var keys));
            Assert.Equal(new[] { 4, 5, 6, 7, 8 }, keys.Select(k => k.ID));
            Assert.Equal(Result.Success, macros.GetMacroCapabilites(out _));
            // The mode after the current one, wrapping after three, so from mode 2 the expected
            // mode is 0.
            int next = (device.MacroModeProvider.CurrentMode + 1) % 3, changedTo = -1;
            device.MacroModeProvider.ModeChanged += (sender, mode) => changedTo = mode;
            // M1 (key 4) gets one empty macro for each of modes 0 to 2, named m0 to m2, so the log
            // shows which mode played.
            var m1 = new ActionPerKey { KeyID = 4, ActionPerMode = Enumerable.Range(0, 3).Select(m => new ActionPerMode { ModeID = m, Macro = new Macro(Guid.NewGuid(), "m" + m, ActionType.Macro, RepeatOption.None, 0, new List<MacroEvent>()) }).ToList() };
            Assert.Equal(Result.Success, macros.SetKeyActions(new List<ActionPerKey> { m1 }, false));

            // The keyboard's macro mode key, then M1, each followed by its break.
            string press(string key) => $"input 00 {key} 00 00 00\ninput 00 00 00 00 00\n";
            // Writes a second device file with two presses, key 20 and then key 01, placed right
            // after this keyboard's # line and before its info line. Creating it makes the
            // simulated devices read this file.
            var pressed = new DeviceFile(_name + "-keys", Examples.Replace($"#{_name}\ninfo", $"#{_name}\n{press("20")}{press("01")}info"));
            // Waits for two log lines naming macro m + next, which appear only if the mode key
            // moved the mode before M1 was pressed.
            Assert.True(DeviceFile.WaitFor(() => pressed.Log.Count(l => l.EndsWith(" keyaction Macro m" + next)) == 2));
            Assert.Equal(next, changedTo);
            // Points NORLALIA_DEVICES back at the shared file, since creating the pressed file
            // switched it to its own path.
            File.Use();
        }

        [Theory]
        [InlineData("NorlaLia.Martell.dll")]
        [InlineData("NorlaLia.Tully.dll")]
        [InlineData("NorlaLia.TullyRGB.dll")]
        public void ProfilesAreNotKeptOnTheKeyboard(string dll)
        {
            var profiles = ((IDeviceManager2)Keyboard(dll)).ProfileManager;
            // On failure the count comes back as 0 and, below, the list as null.
            Assert.Equal(Result.Failure, profiles.GetMaxNumberOfProfiles(out int count));
            Assert.Equal(0, count);
            Assert.Equal(Result.Failure, profiles.GetProfiles(out var list));
            Assert.Null(list);
            Assert.Equal(Result.Failure, profiles.SaveProfile(new SOLRATRA.FX.Core.Profile.Profile(1, "p", null, null, null, new uint[0])));
        }
    }
}
