/*
 * Converts lighting requests into per-LED keyboard commands, macro-key colours and whole-keyboard
 * on/off switches, and sends them through KeyboardDevice. Each public method only invokes a
 * delegate that the constructor got from DeviceManager.SynchronizedQueue.RegisterCallBack, paired
 * with a duplicate-finder callback and a processor callback. The finder judges a new entry against
 * the entries passed to it and returns true when it repeats one of them. The processor builds the
 * commands and writes them. Finders and processors share only _deviceManager and, for macro
 * colours, the three colours held in _lastMacroColors.
 */
using SOLRATRA.FX.Core.Constant;
using SOLRATRA.FX.Core.Lighting;
using NorlaLia.Core.Common;
using NorlaLia.Core.Lighting;
using System;
using System.Collections.Generic;
using System.Linq;
using NorlaLia;

namespace NorlaLia.Core.Device
{
    /// <summary>
    /// Has four request kinds: custom animations, predefined animations, macro colours and device
    /// lights. Each has its own delegate, finder and processor, and the processors set profile
    /// First before writing whenever the request targets profile id 1.
    /// </summary>
    internal class LightingDevice
    {
        /// <summary>
        /// Gives access to the queue, the LED list, the global brightness level, the settings
        /// device and CurrentConfiguration. It is also the first argument of every KeyboardDevice
        /// call made here.
        /// </summary>
        private DeviceManager _deviceManager;
        /// <summary>
        /// Each of the four delegates is bound to one finder/processor pair at construction.
        /// Invoking it is the only way the public methods pass work on, so none of them touches the
        /// device directly.
        /// </summary>
        private Action<AnimationWithCustomInfo> _playAnimationQueuer;
        private Action<PredefinedAnimationWithCustomInfo> _predifinedAnimationQueuer;        
        private Action<MacroModesColorsWithProfileId> _macroModesColorsQueuer;
        private Action<Boolean> _setDeviceLightsQueuer;
        /// <summary>
        /// Macro colours last accepted by the finder. It starts as three zeros, and the finder
        /// reads indexes 0 to 2 of it and of each request.
        /// </summary>
        private uint[] _lastMacroColors = new uint[3];
        public LightingDevice(DeviceManager deviceManager)
        {
            _deviceManager = deviceManager;
            // Each registration passes the finder first and the processor second, and keeps the
            // returned delegate in the matching field.
            _playAnimationQueuer = _deviceManager.SynchronizedQueue.RegisterCallBack<AnimationWithCustomInfo>(playAnimationDuplicateEntryFinderCallBack, playAnimationEntryProcessorCallBack);
            _predifinedAnimationQueuer = _deviceManager.SynchronizedQueue.RegisterCallBack<PredefinedAnimationWithCustomInfo>(predifinedAnimationDuplicateEntryFinderCallBack, predifinedAnimationEntryProcessorCallBack);
            _macroModesColorsQueuer = _deviceManager.SynchronizedQueue.RegisterCallBack<MacroModesColorsWithProfileId>(macroModesColorsDuplicateEntryFinderCallBack, macroModesColorsEntryProcessorCallBack);
            _setDeviceLightsQueuer = _deviceManager.SynchronizedQueue.RegisterCallBack<Boolean>(setDeviceLightsDuplicateEntryFinderCallBack, setDeviceLightsEntryProcessorCallBack);
        }

        public void Start()
        {
        }

        public void Stop()
        {
        }

        /// <summary>
        /// Returns Result.Success whenever the delegate call returns without throwing. The result
        /// does not report what the processor later wrote.
        /// </summary>
        public Result PlayAnimation(AnimationWithCustomInfo animationWithCustomInfo)
        {
            _playAnimationQueuer.Invoke(animationWithCustomInfo);
            return Result.Success;
        }
        
        public Result PlayCustomizedPredifinedAnimation(PredefinedAnimationWithCustomInfo animationWithCustomInfo)
        {
            _predifinedAnimationQueuer.Invoke(animationWithCustomInfo);
            return Result.Success;
        }

        /// <summary>
        /// newColors needs at least three entries, because both the finder and the processor read
        /// colours 0, 1 and 2. The int profile id is narrowed through byte before it becomes a
        /// ProfileId.
        /// </summary>
        public void SetColorsForMacroModes(uint[] newColors, int profileId)
        {
            _macroModesColorsQueuer.Invoke(new MacroModesColorsWithProfileId() { colors = newColors, profileId = (KeyboardDevice.ProfileId)(byte)profileId });
        }

        /// <summary>
        /// Every call is kept, because this kind's finder always returns false.
        /// </summary>
        public void SetDeviceLights(Boolean goDark)
        {
            _setDeviceLightsQueuer.Invoke(goDark);
        }

        /// <summary>
        /// Returns true when the entry repeats a listed entry, and false when it should be kept.
        /// Entries for any profile other than 1 are always kept. For profile 1, an entry with no
        /// sequences or no LED ids is treated as a repeat. Any other entry counts as a repeat only
        /// when a listed entry with the same profileId and isSave covers the same set of LED ids.
        /// Colours, effects and events are not compared.
        /// </summary>
        private Boolean playAnimationDuplicateEntryFinderCallBack(AnimationWithCustomInfo AnimationWithCustomInfo, AnimationWithCustomInfo[] animationsToCompareArray, IEnumerable<object> allValues)
        {
            if ((byte)AnimationWithCustomInfo.profileId != 1) // only for tent id 1
                return false;

            // A null or empty Sequence skips this block and reaches the final return true.
            if (AnimationWithCustomInfo.animation.Sequence?.Count > 0)
            {
                List<int> toSetLedIds = new List<int>();
                foreach (Sequence sequence in AnimationWithCustomInfo.animation.Sequence)
                    foreach (int sequenceId in sequence.LEDs)
                        toSetLedIds.Add(sequenceId);

                if (toSetLedIds.Count == 0) // list of perform is 0 we cannot save this otherwise other list sequence we be deleted 
                    return true;

                if (animationsToCompareArray.Length == 0) // if there is no compare entry then save
                    return false;

                // Compare entries are read without a null check on their Sequence. The first entry
                // whose id set matches ends the search with true.
                foreach (AnimationWithCustomInfo toBePerformedEntry in animationsToCompareArray)
                {
                    if (AnimationWithCustomInfo.profileId == toBePerformedEntry.profileId && AnimationWithCustomInfo.isSave == toBePerformedEntry.isSave)
                    {
                        List<int> alreadyPerformedIds = new List<int>();
                        foreach (Sequence alreadyPerformedSequenceEntry in toBePerformedEntry.animation.Sequence)
                            foreach (int sequenceId in alreadyPerformedSequenceEntry.LEDs)
                                alreadyPerformedIds.Add(sequenceId);

                        // Except works on sets, so order and repeats are ignored. For example, new
                        // ids {1,2,2} and listed ids {2,1} give two empty differences and count as
                        // the same.
                        List<int> differentOne = alreadyPerformedIds.Except(toSetLedIds).ToList();
                        List<int> differentTwo = toSetLedIds.Except(alreadyPerformedIds).ToList();

                        if (!differentOne.Any() && !differentTwo.Any())
                        {
                            return true;
                        }
                    }
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Turns every sequence with at least one action into LightData entries keyed by LED id,
        /// using only Actions[0]. When no sequence covers the whole keyboard, it adds dark entries
        /// for the LEDs left out, then sorts the entries by id. Depending on CurrentConfiguration,
        /// it writes them either through two SetLed passes or through one SetZones call.
        /// </summary>
        private void playAnimationEntryProcessorCallBack(AnimationWithCustomInfo AnimationWithCustomInfo)
        {
            Boolean hasGlobalActions = false;
            List<Tuple<int, KeyboardDevice.LightData>> mergedLightData = new List<Tuple<int, KeyboardDevice.LightData>>();
            IList<Led> leds = null;
            // The LED list and the global brightness level are read once and used for every
            // sequence.
            _deviceManager.LightingManager.GetLeds(out leds);
            int globalBrightness = ((LightingManager)_deviceManager.LightingManager).GlobalBrightnessLevel;
            foreach (Sequence sequence in AnimationWithCustomInfo.animation.Sequence)
            {
                if (sequence.Actions?.Count > 0)
                {
                    // Removing from sequence.LEDs changes the caller's animation, and it happens
                    // before the count test below. So a sequence that lists every LED plus 28 can
                    // still match count.
                    sequence.LEDs.Remove(28); // breach with SithLorde
                    foreach (int ledId in sequence.LEDs)
                    {
                        // Ids that are not in the device's LED list are skipped silently and get
                        // no entry.
                        if (leds.Any(l => l.ID == ledId))
                        {
                            KeyboardDevice.LightData lightData;
                            // Example: a non-TKL keyboard reporting 105 LEDs gives count 104,
                            // while a TKL keyboard reporting 88 gives 88.
                            int count = _deviceManager.SettingsDevice.KeyboardType == NorlaLia_Common.KeyboardType.TKL ? leds.Count : leds.Count - 1; // -1 cause always have a dummy led as last one that we must ignore 
                            // A sequence whose LED count equals count becomes one entry built with
                            // 255, and the break further down stops it after its first known LED.
                            // Its Item1 is still that LED's id.
                            if (sequence.LEDs.Count == count)
                            {
                                lightData = new KeyboardDevice.LightData(255); // selecting all is choosing first profile automatically
                                hasGlobalActions = true;
                            }
                            else
                            {
                                lightData = new KeyboardDevice.LightData(ledId);
                            }

                            // The colours are scaled by Brightness/100, so Brightness 50 passes a
                            // factor of 0.5. With no colours, _color0 and _color1 keep whatever
                            // the constructor gave them. Only the first two colours are used.
                            if (sequence.Actions[0].Color.Length == 1)
                            {
                                lightData._color0 = ColorSpec.AdjustBrightness(sequence.Actions[0].Color[0], (sequence.Actions[0].Brightness / 100d));
                            }
                            else if (sequence.Actions[0].Color.Length >= 2)
                            {
                                lightData._color0 = ColorSpec.AdjustBrightness(sequence.Actions[0].Color[0], (sequence.Actions[0].Brightness / 100d));
                                lightData._color1 = ColorSpec.AdjustBrightness(sequence.Actions[0].Color[1], (sequence.Actions[0].Brightness / 100d));
                            }

                            if (sequence.PlayOnEvent == PlayOnEvent.OnKeyPress)
                            {
                                // Duration 0 maps to Low and 1 to Medium; any other value,
                                // negative ones included, maps to High. Duration is used only for
                                // OnKeyPress sequences.
                                if (sequence.Actions[0].Duration == 0)
                                {
                                    lightData._ledActionDuration = KeyboardDevice.LedActionDuration.Low;
                                }
                                else if (sequence.Actions[0].Duration == 1)
                                {
                                    lightData._ledActionDuration = KeyboardDevice.LedActionDuration.Medium;
                                }
                                else
                                {
                                    lightData._ledActionDuration = KeyboardDevice.LedActionDuration.High;
                                }
                            }
                            else
                            {
                                lightData._ledActionDuration = KeyboardDevice.LedActionDuration.Disable;
                            }

                            // Only PlayOnEvent.Static gives Static. OnKeyPress and every other
                            // event give KeyPress.
                            lightData._ledAnimations = sequence.PlayOnEvent == PlayOnEvent.Static ? KeyboardDevice.LedAnimations.Static : KeyboardDevice.LedAnimations.KeyPress;

                            // Any global brightness level other than -1 sends Level2, and -1 sends
                            // Level9. The action's own brightness affects only the colours.
                            if (globalBrightness != -1)
                            {
                                lightData._ledBrightness = KeyboardDevice.LedBrightness.Level2;
                            }
                            else
                            {
                                lightData._ledBrightness = KeyboardDevice.LedBrightness.Level9;
                            }
                                
                            // The zeroing runs after scaling, so Brightness 0 always sends black,
                            // even when there were no colours.
                            if (sequence.Actions[0].Brightness == 0)
                            {
                                lightData._color0 = 0;
                                lightData._color1 = 0;
                            }
                          

                            
                            // Color and Pulse use one colour. Every other effect is sent as
                            // Morphing with both colours.
                            if(sequence.Actions[0].Effect == Effect.Color || sequence.Actions[0].Effect == Effect.Pulse)
                            {
                                lightData._ledColorMode = KeyboardDevice.LedColorMode.Single; 
                            }
                            else
                            {
                                lightData._ledColorMode = KeyboardDevice.LedColorMode.Morphing;
                            }

                            // Combined with the colour mode above: Color gives Single+Color, Pulse
                            // gives Single+Pulsing, Morph gives Morphing+Morphing, and any other
                            // effect gives Morphing+Pulsing.
                            if (sequence.Actions[0].Effect == Effect.Color)
                            {
                                lightData._ledMode = KeyboardDevice.LedMode.Color;                                
                            }
                            else if (sequence.Actions[0].Effect == Effect.Morph)
                            {
                                lightData._ledMode = KeyboardDevice.LedMode.Morphing;                                                                
                            }
                            else
                            {
                                lightData._ledMode = KeyboardDevice.LedMode.Pulsing;
                            }

                            // Tempo 0 maps to Low and 1 to Medium. Any other value maps to High.
                            if (sequence.Actions[0].Tempo == 0)
                            {
                                lightData._ledTempo = KeyboardDevice.LedTempo.Low;                                                                
                            }
                            else if (sequence.Actions[0].Tempo == 1)
                            {
                                lightData._ledTempo = KeyboardDevice.LedTempo.Medium;                                                                
                            }
                            else
                            {
                                lightData._ledTempo = KeyboardDevice.LedTempo.High;                                                                
                            }

                            // The profile id is narrowed through byte into the device's ProfileId
                            // type.
                            lightData._profileId = (KeyboardDevice.ProfileId)(byte)AnimationWithCustomInfo.profileId;                            

                            mergedLightData.Add(new Tuple<int, KeyboardDevice.LightData>(ledId, lightData));

                            // Stops a whole-keyboard sequence after its one 255 entry. Later
                            // sequences are still processed.
                            if (sequence.LEDs.Count == count)
                            {
                                break;
                            }
                        }
                    }

                }
            }

            // set the light off for not intereseted led ids
            if (!hasGlobalActions && mergedLightData.Count > 0)
            {
                // The dark fill runs only when no whole-keyboard entry exists and at least one
                // entry was made. An empty request therefore writes nothing, and a full-keyboard
                // request leaves the other LEDs as they are. Each LED without an entry gets black
                // with NoChange mode.
                foreach (Led led in leds)
                {
                    // LED 28 is skipped here as well, matching its removal from the sequences.
                    if (led.ID == 28)
                    {
                        continue;
                    }
                    if (!mergedLightData.Any(l => l.Item1 == led.ID))
                    {
                        KeyboardDevice.LightData lightData = new KeyboardDevice.LightData(led.ID);
                        lightData._color0 = 0;
                        lightData._color1 = 0;
                        lightData._ledActionDuration = KeyboardDevice.LedActionDuration.Disable;
                        lightData._ledAnimations = KeyboardDevice.LedAnimations.Static;
                        lightData._ledBrightness = KeyboardDevice.LedBrightness.Level9;
                        lightData._ledColorMode = KeyboardDevice.LedColorMode.Single;
                        lightData._ledMode = KeyboardDevice.LedMode.NoChange;
                        lightData._ledTempo = KeyboardDevice.LedTempo.Low;
                        lightData._profileId = (KeyboardDevice.ProfileId)(byte)AnimationWithCustomInfo.profileId;
                        mergedLightData.Add(new Tuple<int, KeyboardDevice.LightData>(led.ID, lightData));
                    }
                }
            }

            // Sorting by LED id fixes the write order. It does not merge entries, so an id listed
            // by two sequences is written twice, in list order.
            List<Tuple<int, KeyboardDevice.LightData>> orderedLists = mergedLightData.OrderBy(o => o.Item1).ToList();

            if (orderedLists.Count > 0)
            {
                // Profile First is selected only when there is something to write and the request
                // is for profile id 1.
                if ((byte)AnimationWithCustomInfo.profileId == 1)
                {
                    _deviceManager.SettingsDevice.SetProfileId(KeyboardDevice.ProfileId.First);
                }
            }

            // Each entry is written twice, once into the Static slot and once into the KeyPress
            // slot, and the same colours, tempo and duration go with both. The real mode goes only
            // into the slot that matches the entry's _ledAnimations. The other slot gets NoChange.
            if (_deviceManager.CurrentConfiguration != 3)
            {
                // all ledids some stuff is overlapped
                foreach (var mergedLight in orderedLists)
                {
                    var lightData = mergedLight.Item2;

                    // Static pass: a KeyPress entry or a dark fill entry sends NoChange here. A
                    // Static entry sends its own mode, for example Color.
                    KeyboardDevice.SetLed(_deviceManager, lightData._profileId,
                             lightData._ledMode == KeyboardDevice.LedMode.NoChange ? KeyboardDevice.LedMode.NoChange : lightData._ledAnimations == KeyboardDevice.LedAnimations.KeyPress ? KeyboardDevice.LedMode.NoChange : lightData._ledMode,
                             lightData._color0, lightData._color1, lightData._ledTempo, lightData._ledBrightness,
                             lightData._ledActionDuration, lightData._ledColorMode, KeyboardDevice.LedAnimations.Static, lightData._zones);
                }
                // keypressed ledids
                foreach (var mergedLight in orderedLists)
                {
                    var lightData = mergedLight.Item2;

                    // KeyPress pass: a KeyPress entry with mode Pulsing sends Pulsing here, while
                    // Static entries and fill entries send NoChange.
                    KeyboardDevice.SetLed(_deviceManager, lightData._profileId,
                             lightData._ledMode == KeyboardDevice.LedMode.NoChange ? KeyboardDevice.LedMode.NoChange : lightData._ledAnimations == KeyboardDevice.LedAnimations.KeyPress ? lightData._ledMode : KeyboardDevice.LedMode.NoChange,
                             lightData._color0, lightData._color1, lightData._ledTempo, lightData._ledBrightness,
                             lightData._ledActionDuration, lightData._ledColorMode, KeyboardDevice.LedAnimations.KeyPress, lightData._zones);
                }
            }
            else if (orderedLists.Count > 0)
            {
                // In configuration 3, only a zone number and _color0 are sent per entry. Profile
                // and brightness come from the first sorted entry and apply to all zones.
                List<Tuple<byte, uint>> zoneData = new List<Tuple<byte, uint>>();
                KeyboardDevice.ProfileId profileId = orderedLists[0].Item2._profileId;
                KeyboardDevice.LedBrightness ledBrightness = orderedLists[0].Item2._ledBrightness;
                // A single entry with _zoneNo 0 is spread to every LED except 28, and each LED
                // gets that entry's colour.
                if (orderedLists.Count == 1 && orderedLists[0].Item2._zoneNo == 0) // zone 0 is just to mark entire keyboard
                {
                    foreach (Led led in leds)
                    {
                        if (led.ID != 28)
                        {
                            KeyboardDevice.LightData lightData = new KeyboardDevice.LightData(led.ID);
                            // The LightData is built only to obtain the zone number its
                            // constructor gives this LED id.
                            zoneData.Add(new Tuple<byte, uint>(lightData._zoneNo, orderedLists[0].Item2._color0));
                        }
                    }
                }
                else
                {
                    foreach (var mergedLight in orderedLists)
                    {
                        // The second colour, the mode, the tempo and the event are dropped in this
                        // path.
                        zoneData.Add(new Tuple<byte, uint>(mergedLight.Item2._zoneNo, mergedLight.Item2._color0));
                    }
                }
                // All zones go out in one call. If orderedLists is empty, nothing is sent in
                // configuration 3.
                KeyboardDevice.SetZones(_deviceManager, profileId, zoneData, ledBrightness);

            }            
        }

        /// <summary>
        /// Follows the same pattern as the custom-animation finder, but works on the animation's
        /// single LED list. A listed entry must also match PlayOnEvent. Entries for profiles other
        /// than 1 are always kept.
        /// </summary>
        private Boolean predifinedAnimationDuplicateEntryFinderCallBack(PredefinedAnimationWithCustomInfo AnimationWithCustomInfo, PredefinedAnimationWithCustomInfo[] animationsToCompareArray, IEnumerable<object> allValues)
        {
            if ((byte)AnimationWithCustomInfo.profileId != 1) // only for first tent for this time 
                return false;

            // A null or empty LED list counts as a repeat and returns true.
            if (AnimationWithCustomInfo.animation.LEDs?.Count > 0)
            {
                if (animationsToCompareArray.Length == 0) // if there is no compare entry then save
                    return false;

                var toBePerformedIds = AnimationWithCustomInfo.animation.LEDs;
                foreach (PredefinedAnimationWithCustomInfo toBePerformedEntry in animationsToCompareArray)
                {
                    if (AnimationWithCustomInfo.profileId == toBePerformedEntry.profileId &&
                        AnimationWithCustomInfo.isSave == toBePerformedEntry.isSave &&
                        AnimationWithCustomInfo.animation.PlayOnEvent == toBePerformedEntry.animation.PlayOnEvent)
                    {
                        var alreadyPerformedIds = toBePerformedEntry.animation.LEDs;
                        // This is a set comparison that ignores order and repeats. {5,6} and
                        // {6,5,5} count as equal.
                        List<int> differentOne = alreadyPerformedIds.Except(toBePerformedIds).ToList();
                        List<int> differentTwo = toBePerformedIds.Except(alreadyPerformedIds).ToList();

                        if (!differentOne.Any() && !differentTwo.Any())
                        {
                            return true;
                        }
                    }
                }
            }
            else
            {
                return true;
            }
            return false;
        }

        public void SetGlobalBrightness(int brightness)
        {
        }

        /// <summary>
        /// Builds entries for one predefined animation. Whole-keyboard IDs and a full LED list
        /// collapse to one 255 entry. Animation ID picks the colour mode and mode. Otherwise it
        /// follows the custom processor: dark fill, sort by id, then two SetLed passes.
        /// </summary>
        private void predifinedAnimationEntryProcessorCallBack(PredefinedAnimationWithCustomInfo AnimationWithCustomInfo)
        {
            Boolean hasGlobalActions = false;
            PredefinedAnimation animation = AnimationWithCustomInfo.animation;
            List<Tuple<int, KeyboardDevice.LightData>> mergedLightData = new List<Tuple<int, KeyboardDevice.LightData>>();
            IList<Led> leds = null;
            _deviceManager.LightingManager.GetLeds(out leds);
            int globalBrightness = ((LightingManager)_deviceManager.LightingManager).GlobalBrightnessLevel;
            // 28 is removed from the caller's list only when at least one listed id is a real LED.
            // If none is, the loop below adds nothing anyway.
            if (leds.Any(l => animation.LEDs.Contains(l.ID)))
            {
                animation.LEDs.Remove(28);
            }
            foreach (int ledId in animation.LEDs)
            {
                if (leds.Any(l => l.ID == ledId))
                {
                    KeyboardDevice.LightData lightData;
                    int count = _deviceManager.SettingsDevice.KeyboardType == NorlaLia_Common.KeyboardType.TKL ? leds.Count : leds.Count - 1; // -1 cause always have a dummy led as last one that we must ignore 
                    // IDs 19 and 30 to 43 always act on the whole keyboard, whatever LEDs they
                    // list. So does any animation whose list length equals count.
                    if (animation.ID == 19 || animation.ID == 30 || animation.ID == 31 || animation.ID == 32 || animation.ID == 33 || animation.ID == 34 || animation.ID == 35 || animation.ID == 36 || animation.ID == 37 || animation.ID == 38 || animation.ID == 39 || animation.ID == 40 || animation.ID == 41 || animation.ID == 42 || animation.ID == 43 || animation.LEDs.Count == count)
                    {
                        lightData = new KeyboardDevice.LightData(255); // selecting all is choosing first profile automatically
                        hasGlobalActions = true;
                    }
                    else
                    {
                        lightData = new KeyboardDevice.LightData(ledId);
                    }

                    // A null Colors array leaves both colours as the constructor set them. Scaling
                    // uses animation.Brightness/100, the same as for custom animations.
                    if (animation.Colors != null)
                    {
                        if (animation.Colors.Length == 1)
                        {
                            lightData._color0 = ColorSpec.AdjustBrightness(animation.Colors[0], (animation.Brightness / 100d));
                        }
                        else if (animation.Colors.Length >= 2)
                        {
                            lightData._color0 = ColorSpec.AdjustBrightness(animation.Colors[0], (animation.Brightness / 100d));
                            lightData._color1 = ColorSpec.AdjustBrightness(animation.Colors[1], (animation.Brightness / 100d));
                        }
                    }

                    // Uses the same duration mapping as custom sequences: 0 is Low, 1 is Medium
                    // and any other value is High.
                    if (animation.PlayOnEvent == PlayOnEvent.OnKeyPress)
                    {
                        if (animation.Duration == 0)
                        {
                            lightData._ledActionDuration = KeyboardDevice.LedActionDuration.Low;
                        }
                        else if (animation.Duration == 1)
                        {
                            lightData._ledActionDuration = KeyboardDevice.LedActionDuration.Medium;
                        }
                        else
                        {
                            lightData._ledActionDuration = KeyboardDevice.LedActionDuration.High;
                        }
                    }
                    else
                    {
                        lightData._ledActionDuration = KeyboardDevice.LedActionDuration.Disable;

                    }

                    lightData._ledAnimations = animation.PlayOnEvent == PlayOnEvent.Static ? KeyboardDevice.LedAnimations.Static : KeyboardDevice.LedAnimations.KeyPress;

                    if (globalBrightness != -1)
                    {
                        lightData._ledBrightness = KeyboardDevice.LedBrightness.Level2;
                    }
                    else
                    {
                        lightData._ledBrightness = KeyboardDevice.LedBrightness.Level9;
                    }

                    if (animation.Brightness == 0)
                    {
                        lightData._color0 = 0;
                        lightData._color1 = 0;
                    }                    

                    // Only IDs 7, 8, 19 and 30 to 43 set the colour mode and mode. Any other ID
                    // keeps the constructor's values for both.
                    if (animation.ID == 7)
                    {
                        lightData._ledColorMode = KeyboardDevice.LedColorMode.Single;
                        lightData._ledMode = KeyboardDevice.LedMode.Breathing; 
                    }
                    else if (animation.ID == 8)
                    {
                        lightData._ledColorMode = KeyboardDevice.LedColorMode.Rainbow;
                        lightData._ledMode = KeyboardDevice.LedMode.Spectrum;
                    }
                    else if (animation.ID == 19)
                    {
                        lightData._ledColorMode = KeyboardDevice.LedColorMode.Single;
                        lightData._ledMode = KeyboardDevice.LedMode.Color;
                        // ID 19 replaces _color0 after the Brightness 0 zeroing, so its colour is
                        // recomputed with factor 0 instead of forced to 0.
                        lightData._color0 = ColorSpec.AdjustBrightness(0xFF00F0F0, (animation.Brightness / 100d));
                    }
                    else if (animation.ID == 30)
                    {
                        lightData._ledColorMode = KeyboardDevice.LedColorMode.Single;
                        lightData._ledMode = KeyboardDevice.LedMode.Raindrops;
                    }
                    else if (animation.ID == 31)
                    {
                        lightData._ledColorMode = KeyboardDevice.LedColorMode.Morphing;
                        lightData._ledMode = KeyboardDevice.LedMode.Raindrops;
                    }
                    else if (animation.ID == 32)
                    {
                        lightData._ledColorMode = KeyboardDevice.LedColorMode.Rainbow;
                        lightData._ledMode = KeyboardDevice.LedMode.Raindrops;
                    }
                    else if (animation.ID == 33)
                    {
                        lightData._ledColorMode = KeyboardDevice.LedColorMode.Single;
                        lightData._ledMode = KeyboardDevice.LedMode.Arrows;
                    }
                    else if (animation.ID == 34)
                    {
                        lightData._ledColorMode = KeyboardDevice.LedColorMode.Morphing;
                        lightData._ledMode = KeyboardDevice.LedMode.Arrows;
                    }
                    else if (animation.ID == 35)
                    {
                        lightData._ledColorMode = KeyboardDevice.LedColorMode.Rainbow;
                        lightData._ledMode = KeyboardDevice.LedMode.Arrows;
                    }
                    else if (animation.ID == 36)
                    {
                        lightData._ledColorMode = KeyboardDevice.LedColorMode.Single;
                        lightData._ledMode = KeyboardDevice.LedMode.Fireworks;
                    }
                    else if (animation.ID == 37)
                    {
                        lightData._ledColorMode = KeyboardDevice.LedColorMode.Morphing;
                        lightData._ledMode = KeyboardDevice.LedMode.Fireworks;
                    }
                    else if (animation.ID == 38)
                    {
                        lightData._ledColorMode = KeyboardDevice.LedColorMode.Rainbow;
                        lightData._ledMode = KeyboardDevice.LedMode.Fireworks;
                    }
                    else if (animation.ID == 39)
                    {
                        lightData._ledColorMode = KeyboardDevice.LedColorMode.Single;
                        lightData._ledMode = KeyboardDevice.LedMode.Kinghtrifers;
                    }
                    else if (animation.ID == 40)
                    {
                        lightData._ledColorMode = KeyboardDevice.LedColorMode.Morphing;
                        lightData._ledMode = KeyboardDevice.LedMode.Kinghtrifers;
                    }
                    else if (animation.ID == 41)
                    {
                        lightData._ledColorMode = KeyboardDevice.LedColorMode.Rainbow;
                        lightData._ledMode = KeyboardDevice.LedMode.Kinghtrifers;
                    }
                    else if (animation.ID == 42)
                    {
                        lightData._ledColorMode = KeyboardDevice.LedColorMode.Single;
                        lightData._ledMode = KeyboardDevice.LedMode.Sithlord;
                    }
                    else if (animation.ID == 43)
                    {
                        lightData._ledColorMode = KeyboardDevice.LedColorMode.Rainbow;
                        lightData._ledMode = KeyboardDevice.LedMode.RainbowWave;
                    }

                    // Tempo 0 maps to Low and 1 to Medium. Any other value maps to High.
                    if (animation.Tempo == 0)
                    {
                        lightData._ledTempo = KeyboardDevice.LedTempo.Low;
                    }
                    else if (animation.Tempo == 1)
                    {
                        lightData._ledTempo = KeyboardDevice.LedTempo.Medium;
                    }
                    else
                    {
                        lightData._ledTempo = KeyboardDevice.LedTempo.High;
                    }

                    lightData._profileId = (KeyboardDevice.ProfileId)(byte)AnimationWithCustomInfo.profileId;

                    mergedLightData.Add(new Tuple<int, KeyboardDevice.LightData>(ledId, lightData));

                    // When the whole keyboard is targeted, only the first known LED gives an
                    // entry.
                    if (hasGlobalActions)
                    {
                        break;
                    }
                }
            }

            // set the light off for not intereseted led ids
            if (!hasGlobalActions && mergedLightData.Count > 0)
            {
                foreach (Led led in leds)
                {
                    if (led.ID == 28)
                    {
                        continue;
                    }
                    if (!mergedLightData.Any(l => l.Item1 == led.ID))
                    {
                        KeyboardDevice.LightData lightData = new KeyboardDevice.LightData(led.ID);
                        lightData._color0 = 0;
                        lightData._color1 = 0;
                        lightData._ledActionDuration = KeyboardDevice.LedActionDuration.Disable;
                        lightData._ledAnimations = KeyboardDevice.LedAnimations.Static;
                        lightData._ledBrightness = KeyboardDevice.LedBrightness.Level9;
                        lightData._ledColorMode = KeyboardDevice.LedColorMode.Single;
                        lightData._ledMode = KeyboardDevice.LedMode.NoChange;
                        lightData._ledTempo = KeyboardDevice.LedTempo.Low;
                        lightData._profileId = (KeyboardDevice.ProfileId)(byte)AnimationWithCustomInfo.profileId;
                        mergedLightData.Add(new Tuple<int, KeyboardDevice.LightData>(led.ID, lightData));
                    }
                }
            }

            // No CurrentConfiguration check is made here, so predefined animations are always
            // written through SetLed and never through SetZones.
            List<Tuple<int, KeyboardDevice.LightData>> orderedLists = mergedLightData.OrderBy(o => o.Item1).ToList();

            if (orderedLists.Count > 0)
            {
                if ((byte)AnimationWithCustomInfo.profileId == 1)
                {
                    _deviceManager.SettingsDevice.SetProfileId(KeyboardDevice.ProfileId.First);
                }
            }

            // all ledids some stuff is overlapped
            foreach (var mergedLight in orderedLists)
            {
                var lightData = mergedLight.Item2;

                KeyboardDevice.SetLed(_deviceManager, lightData._profileId,
                         lightData._ledMode == KeyboardDevice.LedMode.NoChange ? KeyboardDevice.LedMode.NoChange : lightData._ledAnimations == KeyboardDevice.LedAnimations.KeyPress ? KeyboardDevice.LedMode.NoChange : lightData._ledMode,
                         lightData._color0, lightData._color1, lightData._ledTempo, lightData._ledBrightness,
                         lightData._ledActionDuration, lightData._ledColorMode, KeyboardDevice.LedAnimations.Static, lightData._zones);
            }
            // keypressed ledids
            foreach (var mergedLight in orderedLists)
            {
                var lightData = mergedLight.Item2;

                KeyboardDevice.SetLed(_deviceManager, lightData._profileId,
                         lightData._ledMode == KeyboardDevice.LedMode.NoChange ? KeyboardDevice.LedMode.NoChange : lightData._ledAnimations == KeyboardDevice.LedAnimations.KeyPress ? lightData._ledMode : KeyboardDevice.LedMode.NoChange,
                         lightData._color0, lightData._color1, lightData._ledTempo, lightData._ledBrightness,
                         lightData._ledActionDuration, lightData._ledColorMode, KeyboardDevice.LedAnimations.KeyPress, lightData._zones);
            }
        }

        /// <summary>
        /// Queue payload that pairs the three macro colours with an already converted profile id.
        /// </summary>
        private class MacroModesColorsWithProfileId
        {
            public KeyboardDevice.ProfileId profileId;
            public UInt32[] colors;
        }


        /// <summary>
        /// Requests for profiles other than First are always kept. For First, colours equal to
        /// _lastMacroColors return true. Different colours are kept only when the compare array is
        /// empty, and they then become the new _lastMacroColors. With other entries listed, they
        /// return true.
        /// </summary>
        private Boolean macroModesColorsDuplicateEntryFinderCallBack(MacroModesColorsWithProfileId colorsWithProfileId, MacroModesColorsWithProfileId[] colorsCompareArray, IEnumerable<object> allValues)
        {
            if(colorsWithProfileId.profileId != KeyboardDevice.ProfileId.First)
                return false;

            // Example: with stored {1,2,3}, a request {1,2,4} differs and is kept only if nothing
            // is listed. A first request of {0,0,0} matches the initial zeros and returns true.
            if (_lastMacroColors[0] != colorsWithProfileId.colors[0] || _lastMacroColors[1] != colorsWithProfileId.colors[1] || _lastMacroColors[2] != colorsWithProfileId.colors[2])
            {
                if (colorsCompareArray.Length != 0)
                {
                    return true;
                }
                else
                {
                    // The request's own array is stored, not a copy. The next comparison reads
                    // whatever that array holds at that time.
                    _lastMacroColors = colorsWithProfileId.colors; // Saving what is send
                    return false;
                }
            }
            else // duplicate enty found
            {
                return true;
            }                            
        }

        /// <summary>
        /// Selects profile First only for First requests, then writes colours 0, 1 and 2 to the
        /// macro keys under the request's profile.
        /// </summary>
        private void macroModesColorsEntryProcessorCallBack(MacroModesColorsWithProfileId colorsWithProfileId)
        {
            if (colorsWithProfileId.profileId == KeyboardDevice.ProfileId.First)
            {
                _deviceManager.SettingsDevice.SetProfileId(KeyboardDevice.ProfileId.First);
            }

            KeyboardDevice.SetMacroKeyLed(_deviceManager, colorsWithProfileId.profileId, colorsWithProfileId.colors[0], colorsWithProfileId.colors[1], colorsWithProfileId.colors[2]);            
        }

        /// <summary>
        /// Always returns false, so every on/off request is kept.
        /// </summary>
        private Boolean setDeviceLightsDuplicateEntryFinderCallBack(Boolean goDark, Boolean[] goDarkCompareArray, IEnumerable<object> allValues)
        {
            return false;
        }

        /// <summary>
        /// Always selects profile First and then switches whole-keyboard LED control for it. goDark
        /// is passed through unchanged.
        /// </summary>
        private void setDeviceLightsEntryProcessorCallBack(Boolean goDark)
        {                        
            _deviceManager.SettingsDevice.SetProfileId(KeyboardDevice.ProfileId.First);
            KeyboardDevice.SetWholeKeyboardLEDControl(_deviceManager, KeyboardDevice.ProfileId.First, goDark);                                 
        }
    }
}
