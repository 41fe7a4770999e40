/*
 * Drives the Guldan mouse plug-in through the host interfaces against the simulated device file
 * and asserts the hex reports it writes. One static DeviceFile is shared by every test. xUnit
 * builds a new instance for each test, so the constructor's Connected call starts each test with
 * the mouse connected, at full brightness and with an empty log. Steps read reports with
 * SettledReports, which waits until the log stops growing. ClearLog between steps makes each
 * assertion see only the reports of the step before it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SOLRATRA.FX.Core.Common;
using SOLRATRA.FX.Core.Constant;
using SOLRATRA.FX.Core.Lighting;
using SOLRATRA.FX.Core.Macro;
using Xunit;

namespace NorlaLia.Tests
{
    /// <summary>The Guldan mouse plug-in as the host loads it, over a simulated mouse.</summary>
    public class GuldanTests
    {
        /// <summary>
        /// Static, so all tests share one file. Its constructor writes the sample content and
        /// points NORLALIA_DEVICES at it.
        /// </summary>
        private static readonly DeviceFile File = new DeviceFile("guldan", DeviceFile.Example("guldan"));
        private readonly IDeviceManager _device;

        public GuldanTests()
        {
            // Runs before every test and rewrites the shared file, so a test that emptied or
            // changed it does not affect the next one.
            _device = File.Connected("NorlaLia.Guldan.dll");
        }

        [Fact]
        public void MouseAppearsAndLeavesWithTheDeviceFile()
        {
            // DeviceFile caches one repository per plug-in, so this is the same instance Connected
            // used. The handlers added below stay on it for the rest of the run.
            var repository = DeviceFile.Repository("NorlaLia.Guldan.dll");
            Assert.Equal(("Guldan Gaming Mouse", "0x00A5_Guldan", "0x0461", "0x4EC0", DeviceType.Mouse),
                (_device.Name, _device.Model, _device.VID, _device.PID, _device.DeviceType));
            int connected = 0, disconnected = 0;
            repository.DeviceConnected += s => connected++;
            repository.DeviceDisconnected += s => disconnected++;

            // Emptying the file removes the mouse. WaitFor polls every 20 ms for up to about 10
            // seconds until both the event and IsConnected show the change.
            File.Write("");
            Assert.True(DeviceFile.WaitFor(() => disconnected > 0 && !_device.IsConnected));
            // _device itself is checked, so the plug-in has to bring the same manager back when
            // the mouse returns, not a new one.
            File.Write(DeviceFile.Example("guldan"));
            Assert.True(DeviceFile.WaitFor(() => connected > 0 && _device.IsConnected));
        }

        [Fact]
        public void LightingQueriesReturnTheMetadata()
        {
            var lighting = _device.LightingManager;
            Assert.Equal(Result.Success, lighting.GetLeds(out var leds));
            Assert.Equal(new[] { 1, 2 }, leds.Select(l => l.ID));
            Assert.Equal(Result.Success, lighting.GetGroups(out var groups));
            // A single group holds both LEDs.
            Assert.Equal(new[] { 1, 2 }, groups.Single().LEDs.Select(l => l.ID));
            Assert.Equal(Result.Success, lighting.GetLightingCapabilites(out var capabilities));
            Assert.Equal(Effect.Morph | Effect.Pulse | Effect.Color, capabilities.SupportedEffects);
            Assert.Equal(Result.Success, lighting.GetPredefinedAnimations(out var animations));
            // The predefined test below keys its expected reports on exactly these seven IDs.
            Assert.Equal(new[] { 7, 8, 14, 19, 25, 26, 27 }, animations.Select(a => a.ID));
        }

        [Fact]
        public void CustomAnimationsSendColourAndModeReports()
        {
            var lighting = _device.LightingManager;
            lighting.PlayAnimation(Animations.Custom(Effect.Color, 0xFFFF0000));
            // A plain colour play gives a single report. Connected already cleared the start-up
            // reports, so nothing else is in the log.
            Assert.Equal(new[] { "00 0D 5A 03 00 FF 00 00 FF 00 00 FF 00 00 A5" }, File.SettledReports());

            File.ClearLog();
            lighting.PlayAnimation(Animations.Custom(Effect.Morph, 0xFFFF0000, 0xFF0000FF));
            // Lets the morph's reports land before the pulse is played. The log is not cleared
            // here, so the assertion below sees both animations' four reports in order.
            File.SettledReports();
            lighting.PlayAnimation(Animations.Custom(Effect.Pulse, 0xFF00FF00));
            // Morph and pulse each send a colour report and then a mode report, while the plain
            // colour play above sends only one.
            Assert.Equal(new[] { "00 0A 5A 03 02 FF 00 00 00 00 FF A5", "00 0A 5A 03 04 03 00 02 01 00 01 A5",
                                 "00 07 5A 03 01 00 FF 00 A5", "00 0A 5A 03 04 01 00 01 01 00 01 A5" }, File.SettledReports());

            // Played first, the same animation is still saved as the default.
            var blue = Animations.Custom(Effect.Color, 0xFF0000FF);
            // The blue play is settled and cleared before saving, so the log afterwards holds only
            // what saving the default sends.
            lighting.PlayAnimation(blue);
            File.SettledReports();
            File.ClearLog();
            lighting.SetDefaultCustomAnimation(blue);
            Assert.Equal(new[] { "00 07 5A 03 01 00 00 FF A5", "00 0A 5A 03 04 09 00 01 01 00 01 A5" }, File.SettledReports());

            File.ClearLog();
            // An animation whose only sequence has no actions sends no report at all.
            lighting.PlayAnimation(new Animation(2, "empty") { Sequence = new List<Sequence> { new Sequence { Actions = new List<LightingAction>() } } });
            Assert.Empty(File.SettledReports());
        }

        [Fact]
        public void PredefinedAnimationsSendTheirModeAndColours()
        {
            var lighting = _device.LightingManager;
            // The result is not checked here because the metadata test covers it.
            lighting.GetPredefinedAnimations(out var animations);
            // ID -> the colour command and the mode byte that the Guldan's LightingDevice picks.
            var expected = new Dictionary<int, (string Colours, string Mode)>
            {
                [7] = ("00 07 5A 03 01", "02"), [8] = ("00 19 5A 03 03", "04"), [14] = ("00 07 5A 03 01", "06"), [19] = ("00 07 5A 03 01 00 F0 F0", "09"),
                [25] = ("00 07 5A 03 01", "05"), [26] = ("00 0A 5A 03 02", "05"), [27] = ("00 19 5A 03 03", "08"),
            };
            foreach (var animation in animations)
            {
                File.ClearLog();
                // Even IDs are played and odd ones saved, so both paths are covered: 8, 14 and 26
                // are played, and 7, 19, 25 and 27 are saved.
                if (animation.ID % 2 == 0) lighting.PlayCustomizedPredifinedAnimation(animation);
                else lighting.SetDefaultPredefinedAnimation(animation);
                var reports = File.SettledReports();
                // Only prefixes are compared. For ID 19, for example, the first report must begin
                // 00 07 5A 03 01 00 F0 F0 and the second 00 0A 5A 03 04 09.
                Assert.Equal(2, reports.Length);
                Assert.StartsWith(expected[animation.ID].Colours, reports[0]);
                Assert.StartsWith("00 0A 5A 03 04 " + expected[animation.ID].Mode, reports[1]);
            }

            var played = animations.First(a => a.ID == 26);
            // Saving an animation that was just played still sends both reports, as saving the
            // played blue does in the custom test.
            lighting.PlayCustomizedPredifinedAnimation(played);
            File.SettledReports();
            File.ClearLog();
            lighting.SetDefaultPredefinedAnimation(played);
            Assert.Equal(2, File.SettledReports().Length);

            File.ClearLog();
            // An ID outside the device's list sends nothing, even though its capabilities are
            // borrowed from a real animation.
            lighting.PlayCustomizedPredifinedAnimation(new PredefinedAnimation(99, "unknown", animations[0].Capabilities, Direction.None, 0, new List<Sequence>()));
            Assert.Empty(File.SettledReports());
        }

        [Fact]
        public void GlobalBrightnessReplaysTheLastAnimation()
        {
            var lighting = _device.LightingManager;
            // The red animation is the one the brightness changes below replay.
            lighting.PlayAnimation(Animations.Custom(Effect.Color, 0xFFFF0000));
            File.SettledReports();
            // Each level re-sends red with its channel scaled: 0 gives 00, 100 gives FF, and 40
            // gives 66, which is 102, or 40 per cent of 255.
            foreach (var (level, red) in new[] { (0, "00"), (40, "66"), (100, "FF") })
            {
                File.ClearLog();
                Assert.Equal(Result.Success, lighting.SetGlobalBrightnessLevel(level));
                Assert.Equal(new[] { $"00 0D 5A 03 00 {red} 00 00 {red} 00 00 {red} 00 00 A5" }, File.SettledReports());
            }
        }

        [Fact]
        public void KeyActionsProgramTheButtons()
        {
            var macros = (IMacroManager2)_device.MacroManager;
            Assert.Equal(Result.Success, macros.GetKeys(out var keys));
            // Thirteen keys, with IDs 0 to 12.
            Assert.Equal(Enumerable.Range(0, 13), keys.Select(k => k.ID));
            Assert.Equal(Result.Success, macros.GetMacroCapabilites(out var capabilities));
            // HasFlag is true only when both the Keystroke and the Macro bits are set.
            Assert.True(capabilities.SupportedActions.HasFlag(ActionType.Keystroke | ActionType.Macro));

            // Flags 1 marks a key's release, as the paired events below show. 0x11, 0xBA and 0x41
            // are the Windows virtual-key codes for Ctrl, the semicolon key and A.
            KeyboardEvent key(ushort vk, ushort flags = 0) => new KeyboardEvent(Guid.Empty, vk, 0, 0, flags, 0, "");
            ActionPerKey button(int id, KeyAction action) => new ActionPerKey { KeyID = id, ActionPerMode = new List<ActionPerMode> { new ActionPerMode { Macro = action } } };
            // Ctrl+; as recorded, each key pressed and released.
            var keystroke = new Keystroke(Guid.NewGuid(), "ctrl-semicolon", ActionType.Keystroke, RepeatOption.None, 0, new List<MacroEvent> { key(0x11), key(0xBA), key(0xBA, 1), key(0x11, 1) });
            var recorded = new Macro(Guid.NewGuid(), "ab", ActionType.Macro, RepeatOption.None, 0,
                new List<MacroEvent> { key(0x41), new TimeSpanEvent(Guid.Empty, 120), key(0x41, 1) });
            // Button 5 gets an empty keystroke of type 1 << 5. Its only trace in the expected
            // reports is the switch-code report.
            var media = new Keystroke(Guid.NewGuid(), "media", (ActionType)(1 << 5), RepeatOption.None, 0, new List<MacroEvent>());

            // The buttons are passed as 5, 4, 3, but the reports come out by button: switch codes
            // first, then button 3, then button 4, then the enable mask.
            Assert.Equal(Result.Success, macros.SetKeyActions(new List<ActionPerKey> { button(5, media), button(4, recorded), button(3, keystroke) }, false));
            Assert.Equal(new[]
            {
                "00 12 5A 15 00 00 00 00 00 00 00 01 00 00 00 00 00 00 00 A5",  // switch codes: button 5 is a vendor key
                "00 08 5A 21 00 00 03 0F 00 A5", "00 13 5A 21 00 00 01 E0 00 01 33 00 81 33 00 81 E0",  // Ctrl+;: Ctrl, ;, ; up, Ctrl up, end
                "00 08 5A 21 00 00 04 0C 00 A5", "00 10 5A 21 00 00 01 04 00 0F 02 00 81 04",             // A, 120 ms, A up, end
                "00 0D 5A 21 02 00 01 01 01 00 00 00 00 00 A5",                  // enable mask for buttons 3 to 10
            }, File.SettledReports());
        }

        [Fact]
        public void ProfilesAreNotStoredOnTheMouse()
        {
            // The profile manager is reached through IDeviceManager2.
            var profiles = ((IDeviceManager2)_device).ProfileManager;
            Assert.Equal(Result.Failure, profiles.GetMaxNumberOfProfiles(out _));
            Assert.Equal(Result.Failure, profiles.GetProfiles(out _));
            Assert.Equal(Result.Failure, profiles.SaveProfile(null));
            // The mouse has no macro mode switching, so it exposes no MacroModeProvider.
            Assert.Null(_device.MacroModeProvider);
        }
    }
}
