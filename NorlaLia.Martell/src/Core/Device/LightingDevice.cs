/*
 * Turns lighting requests into LightData records and writes them to the device through the static
 * helpers imported from KeyboardDevice. There are three request kinds: custom animations,
 * predefined animations and global brightness. Each public entry point only pushes its request
 * onto the device manager's SynchronizedQueue. The queue first calls a duplicate-finder callback,
 * which may drop a new profile-1 request that matches a pending one. Later it calls a processor
 * callback, which reads the reported LEDs from the lighting manager and builds either per-key
 * entries or one whole-keyboard entry. The processor switches the device to its first profile when
 * profile 1 is the target, then writes through SetLed. The queue callbacks are registered in the
 * constructor, so the queuer delegates exist before any public call uses them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LoggerUtility.Factories;
using LoggerUtility;
using NorlaLia.Core.Common;
using NorlaLia.Core.Lighting;
using SOLRATRA.FX.Core.Constant;
using SOLRATRA.FX.Core.Lighting;
using static NorlaLia.Core.Device.KeyboardDevice;

namespace NorlaLia.Core.Device
{
    /// <summary>
    /// Keeps no lighting state between requests. Every device write goes through the statics
    /// SetFullKeyboardLed, SetPKRGBLed and SetWholeKeyboardLEDControl, which come in through the
    /// using static KeyboardDevice directive, and each of them takes the device manager as its
    /// first argument.
    /// </summary>
    class LightingDevice
    {
        /// <summary>
        /// Shared by every instance. Every call site uses ?. so a null logger just skips the
        /// message and the lighting work still runs.
        /// </summary>
        protected static readonly ILogger logger = LoggerFactory.LoggerInstance;

        #region Private Data

        /// <summary>
        /// Assigned once in the constructor. It supplies the queue, the lighting manager's LED
        /// list, SettingsDevice for profile switches and Model for log text.
        /// </summary>
        private DeviceManager _deviceManager = null;

        /// <summary>
        /// Delegate returned by RegisterCallBack. PlayAnimation calls it to hand a request to the
        /// queue, which then runs the finder and processor registered with it.
        /// </summary>
        private Action<AnimationWithCustomInfo> _playAnimationQueuer = null;
        /// <summary>
        /// Same role for predefined animations; PlayCustomizedPredifinedAnimation is its only
        /// caller.
        /// </summary>
        private Action<PredefinedAnimationWithCustomInfo> _predifinedAnimationQueuer = null;
        /// <summary>
        /// Same role for brightness values; SetGlobalBrightness is its only caller.
        /// </summary>
        private Action<int> _setGlobalBrightnessQueuer = null;

        private class MacroModesColorsWithProfileId
        {
        };

        private uint[] _lastMacroColors = new uint[3];

        #endregion

        #region Constructors

        /// <summary>
        /// A null deviceManager throws at the first RegisterCallBack, because SynchronizedQueue is
        /// read straight from it. The SynchronizedQueue must therefore already exist when this
        /// object is built.
        /// </summary>
        public LightingDevice(DeviceManager deviceManager)
        {
            //
            // Class constructor

            _deviceManager = deviceManager;

            // Each request type gets its own queue callback pair. The finder decides whether a new
            // entry is dropped, and the processor later applies it to the device.
            _playAnimationQueuer = _deviceManager.SynchronizedQueue.RegisterCallBack<AnimationWithCustomInfo>(
                playAnimationDuplicateEntryFinderCallBack,
                playAnimationEntryProcessorCallBack);

            // Registered as a separate pair because predefined requests have their own payload
            // type and matching rules.
            _predifinedAnimationQueuer = _deviceManager.SynchronizedQueue.RegisterCallBack<PredefinedAnimationWithCustomInfo>(
                predifinedAnimationDuplicateEntryFinderCallBack,
                predifinedAnimationEntryProcessorCallBack);

            // Its finder always returns false, so this pair only sets up delayed processing.
            _setGlobalBrightnessQueuer = _deviceManager.SynchronizedQueue.RegisterCallBack<int>(
                setGlobalBrightnessEntryDuplicateEntryFinderCallBack,
                setGlobalBrightnessEntryProcessorCallBack);
        }
        #endregion
        #region Start & Stop

        public void Start()
        {
            //
            // does nothing special currently
        }

        public void Stop()
        {
            //
            // does nothing special currently
        }

        #endregion

        /// <summary>
        /// Success here only means the request was queued. Whether it is applied or discarded is
        /// decided later by the queue callbacks.
        /// </summary>
        public SOLRATRA.FX.Core.Constant.Result PlayAnimation(AnimationWithCustomInfo animationWithCustomInfo)
        {
            //
            // Queue the PlayAnimation request
            _playAnimationQueuer(animationWithCustomInfo);

            // The result never depends on the request. A profile-1 request that the finder drops
            // later still returns Success here.
            return SOLRATRA.FX.Core.Constant.Result.Success;
        }
      
        /// <summary>
        /// Works the same way as PlayAnimation for predefined animations. Success reports only that
        /// the request was handed to the queue, not that it passed the duplicate check or reached
        /// the device.
        /// </summary>
        public Result PlayCustomizedPredifinedAnimation(PredefinedAnimationWithCustomInfo animationWithCustomInfo)
        {

            //
            // Queue the PlayAnimation request
            _predifinedAnimationQueuer(animationWithCustomInfo);

            return SOLRATRA.FX.Core.Constant.Result.Success;
   
        }

        public void SetColorsForMacroModes(uint[] newColors, int profileId)
        {
        }

        public void SetDeviceLights(bool goDark)
        {
        }

        /// <summary>
        /// There is no range check before queueing. A value such as 150 or -5 is still queued and
        /// becomes Level3 in the processor.
        /// </summary>
        public void SetGlobalBrightness(int brightness)
        {
            // The value is queued unchanged. The processor callback turns it into a device
            // brightness level.
            _setGlobalBrightnessQueuer(brightness);
        }


        #region Private Methods
        /// <summary>
        /// The first argument is the incoming request, and the array holds the entries it is
        /// compared against. The method flattens the new animation's LEDs and looks for any entry
        /// with the same profile, the same save flag and the same LED set. For such an entry it
        /// then counts matching sequence pairs with SequenceCompare. The profile test casts to
        /// byte, so only the low byte counts: a profileId of 257 also passes as 1.
        /// </summary>
        private bool playAnimationDuplicateEntryFinderCallBack(
            AnimationWithCustomInfo AnimationWithCustomInfo,
            AnimationWithCustomInfo[] animationsToCompareArray,
            IEnumerable<object> allValues)
        {

            //
            // Let's see if this PlayAnimation command is already in the Queue
            bool returnValue = false;

            // Only profile 1 requests are ever checked. Requests for other profiles are always
            // queued, even when identical. A true return discards this request for a later one.
            if ((byte)AnimationWithCustomInfo.profileId == 1)
            {
                // The animation itself must not be null, because its Sequence property is read
                // without a check. A null or empty Sequence list falls to the else branch below.
                Animation newAnimationPattern = AnimationWithCustomInfo.animation;


                //duplicate entries are checked to ensure multiple sequence can not be sent again and again
                //turns list of Sequences into one major list of LEDs
                if (newAnimationPattern.Sequence?.Count > 0)
                {
                    // The LEDs of all sequences are collected into one list with repeats kept. For
                    // example, sequences {1,2} and {2,3} give {1,2,2,3}. The set comparison later
                    // ignores those repeats.
                    List<int> newLEDs = new List<int>();
                    foreach (Sequence seq in newAnimationPattern.Sequence)
                    {
                        foreach (var item in seq.LEDs)
                        {
                            newLEDs.Add(item);
                        }
                    }


                    // Sequences exist but list no LEDs, so there is nothing to light and the
                    // request is dropped.
                    if (newLEDs.Count == 0)
                    {
                        // Profile-1 requests whose sequences list no LEDs are logged with the
                        // whole animation text and then dropped. No comparison with pending
                        // entries takes place.
                        logger?.WriteWarning("[newLEDs.Count = 0] Discarding PlayAnimation (AW PERIPHERAL DEVICE : " + _deviceManager.Model + "):" + Environment.NewLine + $"{newAnimationPattern}");
                        returnValue = true;
                    }
                    else if (animationsToCompareArray.Length > 0)
                    {
                        // The loop keeps going after a match. A second matching entry only logs
                        // another warning, because nothing sets returnValue back to false.
                        foreach (var animationToCompare in animationsToCompareArray)
                        {
                            // Entries only match when they share both profile and save flag. A
                            // saved and an unsaved request for the same keys are kept apart.
                            if ((AnimationWithCustomInfo.profileId == animationToCompare.profileId) &&
                                (AnimationWithCustomInfo.isSave == animationToCompare.isSave))
                            {
                                //converting existing array into list
                                List<int> compareLEDs = new List<int>();
                                // The compared entry's LEDs are flattened the same way as the new
                                // request's, so both sides are judged as one combined LED set.
                                foreach (Sequence seq in animationToCompare.animation.Sequence)
                                {
                                    foreach (var item in seq.LEDs)
                                    {
                                        compareLEDs.Add(item);
                                    }
                                }



                                // Except works as a set comparison, so LED order and repeats are
                                // ignored. For example, {1,2,2} matches {2,1}.
                                List<int> compare1 = compareLEDs.Except(newLEDs).ToList();
                                List<int> compare2 = newLEDs.Except(compareLEDs).ToList();
                                // Equal LED sets only open the per-sequence check. Different LED
                                // sets leave this entry as a non-duplicate with no further work.
                                if (!compare1.Any() && !compare2.Any())
                                {
                                    //check Sequence by Sequence(class)

                                    int counter = 0;


                                    // Every new sequence is tried against every sequence of the
                                    // compared entry, so the count does not depend on sequence
                                    // order.
                                    foreach (var newSeq in AnimationWithCustomInfo.animation.Sequence)
                                    {
                                        foreach (var cmpSeq in animationToCompare.animation.Sequence)
                                        {
                                            // Example: new sequences [A,B] against compared [A,C],
                                            // where only A matches A. The counter ends at 1, which
                                            // is not 2, so the request is kept.
                                            if (SequenceCompare(newSeq, cmpSeq))
                                                counter++;
                                        }
                                    }
                                    // The counter adds one for every matching pair across both
                                    // sequence lists, so repeated identical sequences can reach
                                    // the total. The entry counts as a duplicate when the count
                                    // equals the number of new sequences.
                                    if (counter == AnimationWithCustomInfo.animation.Sequence.Count())
                                    {
                                        // Once set, this stays true for the rest of the loop,
                                        // whatever later entries hold.
                                        returnValue = true;
                                        logger?.WriteWarning("[Duplicate] Discarding PlayAnimation (AW PERIPHERAL DEVICE : " + _deviceManager.Model + "):" + Environment.NewLine + $"{newAnimationPattern}");
                                    }

                                }
                            }
                        }

                    }
                }
                else
                {
                    // A profile-1 request whose Sequence list is null or empty is dropped here. A
                    // request for any other profile is never dropped, whatever its content.
                    returnValue = true;
                    logger?.WriteWarning("[Duplicate] Discarding PlayAnimation (AW PERIPHERAL DEVICE : " + _deviceManager.Model + "):" + Environment.NewLine + $"{newAnimationPattern}");
                }
            }
            // False tells the queue to keep the request, so the processor callback will run for it
            // later.
            return (returnValue);
        }
        /// <summary>
        /// Used only by the custom-animation finder. True means the two sequences count as the same
        /// for dropping a request. The trigger event and looping flag are compared first, so LED
        /// lists are only built when both agree.
        /// </summary>
        private bool SequenceCompare(SOLRATRA.FX.Core.Lighting.Sequence seq1, SOLRATRA.FX.Core.Lighting.Sequence seq2)
        {
            bool returnValue = false;
            List<int> leds1 = new List<int>();
            List<int> leds2 = new List<int>();
            List<LightingAction> actions1 = new List<LightingAction>();
            List<LightingAction> actions2 = new List<LightingAction>();
            // Sequences differ when their trigger event or looping flag differs. Otherwise their
            // LED sets are compared as sets.
            if (seq1.PlayOnEvent != seq2.PlayOnEvent)
            {
                returnValue = false;
            }
            else if (seq1.IsLooped != seq2.IsLooped)
            {
                returnValue = false;
            }
            else
            {
                // Both LED lists are copied into plain lists so Except can compare them as sets.
                foreach (var led in seq1.LEDs)
                {
                    leds1.Add(led);
                }
                foreach (var led in seq2.LEDs)
                {
                    leds2.Add(led);
                }
                // Example: {3,3,4} against {4,3} leaves both differences empty, so the two LED
                // sets count as equal.
                List<int> compare1 = leds1.Except(leds2).ToList();
                List<int> compare2 = leds2.Except(leds1).ToList();
                if (!compare1.Any() && !compare2.Any())
                {
                    int counter = 0;

                    // The per-action check loops over actions1 and actions2, which are never filled
                    // here. With equal action counts the counter stays 0 and equals actions1.Count,
                    // so the result is true.
                    if (seq1.Actions.Count == seq2.Actions.Count)
                    {
                        //Checking one by one;
                        foreach (LightingAction A in actions1)
                        {
                            foreach (LightingAction B in actions2)
                            {
                                if ((A.Effect == B.Effect) && (A.Brightness == B.Brightness) && (A.Tempo == B.Tempo) && (A.Duration == B.Duration) && (A.Color == B.Color))
                                {
                                    counter++;
                                }
                            }
                        }
                        if (counter == actions1.Count)
                        {
                            returnValue = true;
                        }
                    }

                }
            }
            // False is also the result when the events, the loop flags or the action counts
            // differ.
            return returnValue;
        }
        /// <summary>
        /// Only the first action of each sequence is read; any further actions are ignored.
        /// Sequences with null or empty Actions send nothing. Each remaining sequence is built and
        /// written on its own, so one animation can lead to several device writes in order.
        /// </summary>
        private void playAnimationEntryProcessorCallBack(AnimationWithCustomInfo AnimationWithCustomInfo)
        {
            // Reset for every sequence. It stops the LED loop after the first entry and chooses
            // the whole-keyboard write path in SetLed.
            bool isFullKeyboard = false;
            // Reused across sequences and cleared after each SetLed call, so one sequence's
            // entries never leak into the next write.
            var lightDataList = new List<Tuple<int, LightData>>();
            Animation newAnimationPattern = AnimationWithCustomInfo.animation;

            logger?.WriteLine("Processing PlayAnimation (AW PERIPHERAL DEVICE : " + _deviceManager.Model + "): " + Environment.NewLine + $"{newAnimationPattern}");

            // The reported LED list serves two purposes: membership tests for each requested id,
            // and its Count for the whole-keyboard size rules.
            _deviceManager.LightingManager.GetLeds(out IList<Led> leds);

            // LEDs that the lighting manager does not report are silently skipped. A sequence
            // whose keys are all unknown sends nothing, because SetLed returns early on an empty
            // list.
            foreach (var seq in newAnimationPattern.Sequence)//sequence can be more than one at any time.
            {
                // Without this reset, a whole-keyboard sequence would send a later per-key
                // sequence down the full-keyboard path as well.
                isFullKeyboard = false;
                //Action can have count 1
                if (seq.Actions?.Count > 0)
                {
                    foreach (int ledId in seq.LEDs)
                    {
                        // Ids that the lighting manager does not report are skipped before any
                        // LightData is built. The size rules below are checked only once a
                        // reported id is reached.
                        if (leds.Any(l => l.ID == ledId))
                        {
                            LightData lightData;

                            // Any OnKeyPress sequence is treated as a whole-keyboard effect,
                            // whatever its key count. So are sequences covering every reported
                            // LED, one LED fewer (on OnKeyPress) or one LED more (on Static). The
                            // whole-keyboard target uses LED id 255.
                            if (seq.LEDs.Count == leds.Count 
                                || seq.LEDs.Count == (leds.Count - 1) && seq.PlayOnEvent == PlayOnEvent.OnKeyPress
                                || seq.LEDs.Count == (leds.Count + 1) &&  seq.PlayOnEvent == PlayOnEvent.Static 
                                || seq.PlayOnEvent == PlayOnEvent.OnKeyPress)
                            {
                                // Example with 20 reported LEDs: a Static sequence listing 21 ids
                                // takes this branch only when one of its ids is among the reported
                                // ones, because the test sits inside the membership check.
                                lightData = new LightData(255);
                                // The size rules depend only on the sequence and the reported
                                // count, never on the current id. The first reported id therefore
                                // decides for the whole sequence, and the break below leaves
                                // exactly one entry.
                                isFullKeyboard = true;
                            }
                            else
                            {
                                // Per-key entries target the requested id itself, and each
                                // reported id in the sequence gets its own entry.
                                lightData = new LightData(ledId);
                            }

                            // An empty colour array sets neither colour, so the LightData defaults
                            // remain.
                            if (seq.Actions[0].Color.Length == 1)
                            {
                                lightData._color0 = seq.Actions[0].Color[0];
                            }
                            else if (seq.Actions[0].Color.Length >= 2)
                            {
                                // Colours beyond the second are ignored. Morphing modes use both
                                // colours, while single-colour modes rely mainly on the first.
                                lightData._color0 = seq.Actions[0].Color[0];
                                lightData._color1 = seq.Actions[0].Color[1];
                            }
                            // OnKeyPress plays once per trigger. Static and every other event
                            // repeat without end.
                            if (seq.PlayOnEvent == PlayOnEvent.OnKeyPress)
                            {
                                lightData._ledRepeatCycle = LedRepeatCycle.One;

                            }
                            else
                            {
                                lightData._ledRepeatCycle = LedRepeatCycle.Infinite;

                            }
                            // Every event other than Static becomes the KeyPress animation, not
                            // only OnKeyPress.
                            lightData._ledAnimations = (seq.PlayOnEvent == PlayOnEvent.Static) ? LedAnimations.Static : KeyboardDevice.LedAnimations.KeyPress;
                            // Brightness is scaled down by ten before the byte cast. For example,
                            // 75 becomes level 7 and 100 becomes 10. Values are not clamped, so
                            // anything above 109 falls past the levels this cast is meant to
                            // reach.
                            lightData._ledBrightness = (KeyboardDevice.LedBrightness)(byte)(seq.Actions[0].Brightness / 10);

                            // Color and Pulse are single-colour effects. Every other effect is
                            // treated as morphing between the two colours.
                            if(seq.Actions[0].Effect == Effect.Color || seq.Actions[0].Effect == Effect.Pulse)
                            {
                                lightData._ledColorMode = LedColorMode.Single;
                                
                            }
                            else
                            {
                                lightData._ledColorMode = LedColorMode.Morphing;
                            }

                            // Effects other than Color and Pulse all map to the Morphing mode, so
                            // an effect without its own branch still gets a valid mode.
                            if (seq.Actions[0].Effect == Effect.Color)
                            {
                                lightData._ledMode = KeyboardDevice.LedMode.Color;
                            }
                            else if (seq.Actions[0].Effect == Effect.Pulse)
                            {
                                lightData._ledMode = KeyboardDevice.LedMode.Pulsing;
                            }
                            else
                            {
                                lightData._ledMode = KeyboardDevice.LedMode.Morphing;
                            }

                            // Tempo 0, 1 and anything else pick slow, medium and fast device
                            // tempos. The Static and KeyPress branches set the same value. Color gets no
                            // tempo here and keeps the LightData default.
                            if (seq.Actions[0].Tempo == 0)
                            {
                                // The Pulsing test comes first. Mode Color matches neither inner
                                // branch, so a Color effect keeps the default tempo at every tempo
                                // value.
                                if (lightData._ledMode == KeyboardDevice.LedMode.Pulsing)
                                {
                                    if (lightData._ledAnimations == LedAnimations.Static)
                                        lightData._ledTempo = LedTempo.TempoValue25;
                                    else
                                        lightData._ledTempo = LedTempo.TempoValue25;
                                }
                                else if (lightData._ledMode == LedMode.Morphing)
                                {
                                    if (lightData._ledAnimations == LedAnimations.Static)
                                        lightData._ledTempo = LedTempo.TempoValue27;
                                    else
                                        lightData._ledTempo = LedTempo.TempoValue27;
                                }
                            }
                            else if (seq.Actions[0].Tempo == 1)
                            {
                                // Example: a Pulse effect at tempo 1 gets TempoValue15, while a
                                // morphing effect at tempo 1 gets Low.
                                if (lightData._ledMode == KeyboardDevice.LedMode.Pulsing)
                                {
                                    if (lightData._ledAnimations == LedAnimations.Static)
                                        lightData._ledTempo = LedTempo.TempoValue15;
                                    else
                                        lightData._ledTempo =LedTempo.TempoValue15;
                                }
                                else if (lightData._ledMode == KeyboardDevice.LedMode.Morphing)
                                {
                                    if (lightData._ledAnimations == LedAnimations.Static)
                                        lightData._ledTempo = LedTempo.Low;
                                    else
                                        lightData._ledTempo = LedTempo.Low;
                                }
                            }
                            else
                            {
                                // Any tempo other than 0 or 1 lands here, including 2, 7 and
                                // negative values. Pulsing gets TempoValue5 and Morphing gets
                                // TempoValue6.
                                if (lightData._ledMode == KeyboardDevice.LedMode.Pulsing)
                                {
                                    if (lightData._ledAnimations == LedAnimations.Static)
                                        lightData._ledTempo = LedTempo.TempoValue5;
                                    else
                                        lightData._ledTempo = LedTempo.TempoValue5;
                                }
                                else if (lightData._ledMode == KeyboardDevice.LedMode.Morphing)
                                {
                                    if (lightData._ledAnimations == LedAnimations.Static)
                                        lightData._ledTempo = LedTempo.TempoValue6;
                                    else
                                        lightData._ledTempo = LedTempo.TempoValue6;
                                }
                            }
                            // Only the low byte of profileId survives the cast before it becomes a
                            // ProfileId. All entries built in one call therefore carry the same
                            // profile.
                            lightData._profileId = (ProfileId)(byte)(AnimationWithCustomInfo.profileId);
                            // Item1 keeps the requested id even when the LightData targets 255,
                            // and that key is what the OrderBy below reads.
                            lightDataList.Add(new Tuple<int, LightData>(ledId, lightData));
                            //full keyboard animation sets in first sequence itself so no need to go further
                            if (isFullKeyboard == true) { break; }
                        }
                    }
                    // Ordering does not change the count. This only asks whether any LED produced
                    // light data. Profile 1 switches the device to its first profile before the
                    // lights are written.
                    if (lightDataList.OrderBy(o => o.Item1).ToList().Count > 0 && (byte)AnimationWithCustomInfo.profileId == 1)
                        _deviceManager.SettingsDevice.SetProfileId(KeyboardDevice.ProfileId.First);
                    
                    // Each sequence is sent on its own, and the list is cleared afterwards. Later
                    // sequences in the same animation can therefore overwrite earlier ones on the
                    // device.
                    SetLed(lightDataList, isFullKeyboard, AnimationWithCustomInfo.isSave);
                    // Clearing after every send means the next sequence's whole-keyboard test and
                    // its entries start fresh.
                    lightDataList.Clear();
                }
            }
        }

        /// <summary>
        /// This copies the first entry's settings onto LED 7 alone and sends it through the per-key
        /// path.
        /// </summary>
        private void SetLogoLed(List<Tuple<int, LightData>> lightDataList, bool isSave)
        {
            // The caller must pass a non-empty list, because indexing the first entry throws on an
            // empty one.
            KeyboardDevice.ProfileId profileId = lightDataList[0].Item2._profileId;
            List<Tuple<int, LightData>> tempLightDataList = new List<Tuple<int, LightData>>();
            LightData lightData = new LightData(7);
            lightData._ledMode = lightDataList[0].Item2._ledMode;
            lightData._color0 = lightDataList[0].Item2._color0;
            lightData._color1 = lightDataList[0].Item2._color1;
            lightData._ledTempo = lightDataList[0].Item2._ledTempo;
            lightData._ledBrightness = lightDataList[0].Item2._ledBrightness;
            lightData._ledRepeatCycle = lightDataList[0].Item2._ledRepeatCycle;
            lightData._ledAnimations = lightDataList[0].Item2._ledAnimations;
            lightData._ledColorMode = lightDataList[0].Item2._ledColorMode;
            tempLightDataList.Add(new Tuple<int, LightData>(7, lightData));
            SetPKRGBLed(_deviceManager, profileId, tempLightDataList, isSave);
        }

        /// <summary>
        /// An empty list means no LED matched, so nothing is sent. The first entry supplies the
        /// profile for the whole batch.
        /// </summary>
        private void SetLed(List<Tuple<int, LightData>> lightDataList,bool isFullKeyboard, bool isSave)
        {
            if (lightDataList.Count == 0)
                return;
            // Every entry in one batch comes from the same processor call and shares one profile,
            // so reading the first entry is enough.
            KeyboardDevice.ProfileId profileId = lightDataList[0].Item2._profileId;
            // The full-keyboard write takes no save flag. isSave only reaches per-key writes
            // through SetPKRGBLed.
            if (isFullKeyboard)
                SetFullKeyboardLed(_deviceManager, profileId, lightDataList);
            else
                SetPKRGBLed(_deviceManager, profileId, lightDataList, isSave);
        }
        /// <summary>
        /// The same profile-1 rule applies as in the custom-animation finder. Here the match is
        /// made on profile, save flag, trigger event and LED set. No per-sequence step follows,
        /// because a predefined animation has one flat LED list.
        /// </summary>
        private bool predifinedAnimationDuplicateEntryFinderCallBack(
            PredefinedAnimationWithCustomInfo AnimationWithCustomInfo,
            PredefinedAnimationWithCustomInfo[] animationsToCompareArray,
            IEnumerable<object> allValues)
        {
            //
            // Let's see if this PredifinedAnimation command is already in the Queue
            bool returnValue = false;

            // This check applies only to profile 1, the same as for custom animations. Matching
            // here also requires the same trigger event, and LED sets are compared ignoring order
            // and repeats.
            if ((byte)AnimationWithCustomInfo.profileId == 1)
            {
                // The animation must not be null, because its LEDs property is read without a
                // check.
                PredefinedAnimation newAnimationPattern = AnimationWithCustomInfo.animation;


                //duplicate entries are checked to ensure multiple sequence can not be sent again and again
                if (newAnimationPattern.LEDs?.Count > 0)
                {
                    // Used as given, with no flattening or copying, because Except reads it
                    // directly.
                    var newLEDs = newAnimationPattern.LEDs;
                    if (newLEDs.Count == 0)
                    {
                        returnValue = true;
                        logger?.WriteWarning("[newLEDs.Count = 0] Discarding PlayCustomizedPredifinedAnimation (AW PERIPHERAL DEVICE : " + _deviceManager.Model + "):" + Environment.NewLine + $"{newAnimationPattern}");
    
                    }
                    else if (animationsToCompareArray.Length > 0)
                    {
                        // As in the custom finder, the loop runs to the end, and every matching
                        // entry adds another warning.
                        foreach (var animationToCompare in animationsToCompareArray)
                        {
                            if ((AnimationWithCustomInfo.profileId == animationToCompare.profileId) &&
                                (AnimationWithCustomInfo.isSave == animationToCompare.isSave) &&
                                (AnimationWithCustomInfo.animation.PlayOnEvent == animationToCompare.animation.PlayOnEvent))
                            {
                                // Example: {5,6} against {6,5,5} matches, since Except ignores
                                // order and repeats.
                                IList<int> compareLEDs = animationToCompare.animation.LEDs;

                                List<int> compare1 = compareLEDs.Except(newLEDs).ToList();
                                List<int> compare2 = newLEDs.Except(compareLEDs).ToList();
                                // Effect id, colours, tempo, brightness and direction are not part
                                // of the match. Two requests that differ only in those count as
                                // duplicates, and the newer one is dropped.
                                if (!compare1.Any() && !compare2.Any())
                                {
                                    returnValue = true;
                                    logger?.WriteWarning("[Duplicate] Discarding PlayCustomizedPredifinedAnimation (AW PERIPHERAL DEVICE : " + _deviceManager.Model + "):" + Environment.NewLine + $"{newAnimationPattern}");
                                }
                            }

                        }
                    }
                }
                else
                {
                    // A profile-1 predefined request with a null or empty LED list is dropped
                    // here.
                    returnValue = true;
                    logger?.WriteWarning("[Duplicate] Discarding PlayCustomizedPredifinedAnimation (AW PERIPHERAL DEVICE : " + _deviceManager.Model + "):" + Environment.NewLine + $"{newAnimationPattern}");
                }
            }
            // Requests for any other profile always return false here and go on to the processor.
            return (returnValue);
        }
        /// <summary>
        /// Unlike custom animations, all LEDs of the request are collected into one list and
        /// written with a single SetLed call at the end. The effect id chooses mode, colour mode
        /// and tempo overrides. The fields common to every effect are set first.
        /// </summary>
        private void predifinedAnimationEntryProcessorCallBack(PredefinedAnimationWithCustomInfo AnimationWithCustomInfo)
        {
            bool isFullKeyboard = false;
            PredefinedAnimation newAnimationPattern = AnimationWithCustomInfo.animation;
            //converting into LightData list.

            var lightDataList = new List<Tuple<int, LightData>>();
            logger?.WriteLine("Processing PlayCustomizedPredifinedAnimation (AW PERIPHERAL DEVICE : " + _deviceManager.Model + "): " + Environment.NewLine + $"{newAnimationPattern}");

            // As in the custom processor, the reported LED list is read fresh for each request. It
            // is used both for membership and for its count.
            _deviceManager.LightingManager.GetLeds(out IList<Led> leds);

            // Ids not reported by the lighting manager are skipped. If none are reported, the list
            // stays empty and SetLed returns without a write.
            foreach (int ledId in newAnimationPattern.LEDs)
            {
                if (leds.Any(l => l.ID == ledId))
                {
                    // Effect id 255 produces no light data for any LED.
                    if (newAnimationPattern.ID != 255)
                    {
                        LightData lightData;
                        // The count of reported LEDs drives the size rules, with the same plus-one
                        // and minus-one cases as for custom sequences.
                        int totalCybeRelLEDs = leds.Count;
                        // These effect ids always drive the whole keyboard, as does the same
                        // key-count rule used for custom sequences. Only whole-keyboard entries
                        // get a direction. Per-key entries keep the LightData default.
                        if(newAnimationPattern.ID == 19 || newAnimationPattern.ID == 14 ||
                            newAnimationPattern.ID == 12 || newAnimationPattern.ID == 16 ||
                            newAnimationPattern.ID == 17 ||newAnimationPattern.ID == 15 || 
                            newAnimationPattern.ID == 10 ||newAnimationPattern.ID == 11 ||
                            newAnimationPattern.ID == 18 ||
                            newAnimationPattern.LEDs.Count == totalCybeRelLEDs ||
                            (newAnimationPattern.PlayOnEvent == PlayOnEvent.OnKeyPress && newAnimationPattern.LEDs.Count == totalCybeRelLEDs - 1) || 
                            (newAnimationPattern.PlayOnEvent == PlayOnEvent.Static && newAnimationPattern.LEDs.Count == totalCybeRelLEDs + 1)|| 
                            (newAnimationPattern.PlayOnEvent == PlayOnEvent.OnKeyPress)
                            )
                        {
                            // The effect-id list, the size rules and the event test never read the
                            // current id. The first reported id therefore decides whole-keyboard
                            // or per-key for the whole request.
                            lightData = new LightData(255);
                            // Up and down, and front and back, share the same two vertical device
                            // directions. Values not listed here fall back to left-to-right.
                            switch (newAnimationPattern.Direction)
                            {
                                case Direction.None:
                                    // Direction None is passed on as NotSupported rather than
                                    // being mapped to a default direction.
                                    lightData.ledAnimationDirection = LedAnimationDirection.NotSupported;
                                    break;
                                case Direction.LeftToRight:
                                    lightData.ledAnimationDirection = LedAnimationDirection.LeftToRight;
                                    break;
                                case Direction.RightToLeft:
                                    lightData.ledAnimationDirection = LedAnimationDirection.RightToLeft;
                                    break;
                                case Direction.UpToDown:
                                    lightData.ledAnimationDirection = LedAnimationDirection.TopToBottom;
                                    break;
                                case Direction.DownToUp:
                                    lightData.ledAnimationDirection = LedAnimationDirection.BottomToTop;
                                    break;
                                case Direction.ToTheFront:
                                    lightData.ledAnimationDirection = LedAnimationDirection.TopToBottom;
                                    break;
                                case Direction.ToTheBack:
                                    lightData.ledAnimationDirection = LedAnimationDirection.BottomToTop;
                                    break;
                                default:
                                    lightData.ledAnimationDirection = LedAnimationDirection.LeftToRight;
                                    break;
                            }
                            //direction left, right, up, down
                            isFullKeyboard = true;
                        }
                        else
                        {
                            // Example: effect 9 on a Static request with 10 of 20 reported LEDs
                            // listed builds one per-key entry for each reported id.
                            lightData = new LightData(ledId);
                        }
                        // A null colour array or an empty one leaves the LightData default
                        // colours. Only the first two colours are read.
                        if (newAnimationPattern.Colors != null)
                        {
                            if (newAnimationPattern.Colors.Length == 1)
                            {
                                lightData._color0 = newAnimationPattern.Colors[0];
                            }
                            else if (newAnimationPattern.Colors.Length >=2)
                            {
                                lightData._color0 = newAnimationPattern.Colors[0];
                                lightData._color1 = newAnimationPattern.Colors[1];
                            }
                        }
                        // This uses the same repeat rule as custom sequences: once for OnKeyPress
                        // and endless for every other event.
                        if (newAnimationPattern.PlayOnEvent == PlayOnEvent.OnKeyPress)
                        {
                            lightData._ledRepeatCycle = LedRepeatCycle.One;
                        }
                        else
                        {
                            lightData._ledRepeatCycle = LedRepeatCycle.Infinite;
                        }
                        lightData._ledAnimations = (newAnimationPattern.PlayOnEvent == PlayOnEvent.Static) ? LedAnimations.Static : KeyboardDevice.LedAnimations.KeyPress;
                        // Scaled the same way as custom actions. For example, 55 becomes level 5.
                        lightData._ledBrightness = (KeyboardDevice.LedBrightness)(byte)(newAnimationPattern.Brightness/10);
                        // This is the generic tempo. The effect ids below replace it with their
                        // own values, sometimes only for KeyPress or for Static.
                        if(newAnimationPattern.Tempo == 0)
                        {
                            // This generic value is the final tempo for ids without their own
                            // table, such as 18. It is also final for ids 9, 10, 11, 12 and 14
                            // when their override does not apply, for example a Static id 10
                            // request.
                            lightData._ledTempo = LedTempo.Low;
                        }
                        else if(newAnimationPattern.Tempo == 1)
                        {
                            lightData._ledTempo = LedTempo.Medium;
                        }    
                        else
                        {
                            lightData._ledTempo = LedTempo.High;
                        }
                        //animation
                        if (newAnimationPattern.ID == 7)// ID stands for Animation
                        {
                            lightData._ledColorMode = LedColorMode.Single;
                            lightData._ledMode = LedMode.Breathing;
                            if (lightData._ledAnimations == LedAnimations.Static)
                            {
                                if (newAnimationPattern.Tempo == 0)
                                {
                                    lightData._ledTempo = LedTempo.TempoValue54;
                                }
                                else if (newAnimationPattern.Tempo == 1)
                                {
                                    lightData._ledTempo = LedTempo.TempoValue29;
                                }
                                else
                                {
                                    lightData._ledTempo = LedTempo.TempoValue11;
                                }
                            }
                            else
                            {
                                if (newAnimationPattern.Tempo == 0)
                                {
                                    lightData._ledTempo = LedTempo.TempoValue54;
                                }
                                else if (newAnimationPattern.Tempo == 1)
                                {
                                    lightData._ledTempo = LedTempo.TempoValue29;
                                }
                                else
                                {
                                    lightData._ledTempo = LedTempo.TempoValue11;
                                }
                            }
                        }
                        else if (newAnimationPattern.ID == 8)
                        {
                            // Id 8 replaces the generic tempo for every event with one table: 56,
                            // 26 or 13.
                            lightData._ledColorMode = LedColorMode.Rainbow;
                            lightData._ledMode = LedMode.Spectrum;
                            if (newAnimationPattern.Tempo == 0)
                            {
                                lightData._ledTempo = LedTempo.TempoValue56;
                            }
                            else if (newAnimationPattern.Tempo == 1)
                            {
                                lightData._ledTempo = LedTempo.TempoValue26;
                            }
                            else
                            {
                                lightData._ledTempo = LedTempo.TempoValue13;
                            }
                        }
                        else if (newAnimationPattern.ID == 19)
                        {

                            lightData._ledColorMode = LedColorMode.Single;
                            // Id 19 sets no tempo of its own, so it keeps the generic Low, Medium
                            // or High.
                            lightData._ledMode = LedMode.Default_Cyberel_Blue;
                            // Id 19 ignores the requested colours and uses a fixed colour scaled
                            // by brightness as a 0 to 1 fraction. For example, brightness 50 gives
                            // 0.5.
                            lightData._color0 = ColorSpec.AdjustBrightness(0xFF00F0F0, (newAnimationPattern.Brightness/100d));
                        }
                        else if (newAnimationPattern.ID == 10)
                        {
                            lightData._ledColorMode = LedColorMode.Single;
                            lightData._ledMode = LedMode.Single_Color_Raindrops;
                            // Only KeyPress animations get this table. Static ones keep the
                            // generic tempo. Ids 11, 12 and 14 follow the same pattern with the
                            // same values.
                            if (lightData._ledAnimations == LedAnimations.KeyPress)
                            {
                                if (newAnimationPattern.Tempo == 0)
                                {
                                    lightData._ledTempo = LedTempo.TempoValue13;
                                }
                                else if (newAnimationPattern.Tempo == 1)
                                {
                                    lightData._ledTempo = KeyboardDevice.LedTempo.Medium;
                                }
                                else
                                {
                                    lightData._ledTempo = LedTempo.TempoValue6;
                                }
                            }
                        }
                        else if (newAnimationPattern.ID == 11)
                        {
                            // This uses the same tempo rule as id 10, but with rainbow colours and
                            // the Rainbow_Raindrops mode.
                            lightData._ledColorMode = LedColorMode.Rainbow;
                            lightData._ledMode = LedMode.Rainbow_Raindrops;
                            if (lightData._ledAnimations == LedAnimations.KeyPress)
                            {
                                if (newAnimationPattern.Tempo == 0)
                                {
                                    lightData._ledTempo = LedTempo.TempoValue13;
                                }
                                else if (newAnimationPattern.Tempo == 1)
                                {
                                    lightData._ledTempo = KeyboardDevice.LedTempo.Medium;
                                }
                                else
                                {
                                    lightData._ledTempo = LedTempo.TempoValue6;
                                }
                            }
                        }
                        else if (newAnimationPattern.ID == 12)
                        {
                            // Id 12 is one of the ids that always take the whole-keyboard path, so
                            // its direction comes from the switch above.
                            lightData._ledColorMode = LedColorMode.Single;
                            lightData._ledMode = LedMode.Arrows;
                            if (lightData._ledAnimations == LedAnimations.KeyPress)
                            {
                                if (newAnimationPattern.Tempo == 0)
                                {
                                    lightData._ledTempo = LedTempo.TempoValue13;
                                }
                                else if (newAnimationPattern.Tempo == 1)
                                {
                                    lightData._ledTempo = KeyboardDevice.LedTempo.Medium;
                                }
                                else
                                {
                                    lightData._ledTempo = LedTempo.TempoValue6;
                                }
                            }
                        }
                        else if (newAnimationPattern.ID == 14)
                        {
                            // Id 14 uses the same KeyPress-only tempo table as ids 10, 11 and 12,
                            // with the Fireworks mode.
                            lightData._ledColorMode = LedColorMode.Single;
                            lightData._ledMode = LedMode.Fireworks;
                            if (lightData._ledAnimations == LedAnimations.KeyPress)
                            {
                                if (newAnimationPattern.Tempo == 0)
                                {
                                    lightData._ledTempo = LedTempo.TempoValue13;
                                }
                                else if (newAnimationPattern.Tempo == 1)
                                {
                                    lightData._ledTempo = KeyboardDevice.LedTempo.Medium;
                                }
                                else
                                {
                                    lightData._ledTempo = LedTempo.TempoValue6;
                                }
                            }
                        }
                        else if (newAnimationPattern.ID == 17)
                        {
                            lightData._ledColorMode = LedColorMode.Single;
                            lightData._ledMode = LedMode.Scanner;
                            // Id 17 has separate tables for the two events. For example, at tempo
                            // 1 Static gets TempoValue5, while KeyPress gets Medium.
                            if (lightData._ledAnimations == LedAnimations.Static)
                            {
                                if (newAnimationPattern.Tempo == 0)
                                {
                                    lightData._ledTempo = LedTempo.TempoValue10;
                                }
                                else if (newAnimationPattern.Tempo == 1)
                                {
                                    lightData._ledTempo = LedTempo.TempoValue5;
                                }
                                else
                                {
                                    lightData._ledTempo = LedTempo.TempoValue3;
                                }
                            }
                            else
                            {
                                if (newAnimationPattern.Tempo == 0)
                                {
                                    lightData._ledTempo = LedTempo.TempoValue13;
                                }
                                else if (newAnimationPattern.Tempo == 1)
                                {
                                    lightData._ledTempo = KeyboardDevice.LedTempo.Medium;
                                }
                                else
                                {
                                    lightData._ledTempo = LedTempo.TempoValue6;
                                }
                            }
                        }
                        else if(newAnimationPattern.ID == 18)
                        {
                            lightData._ledColorMode = LedColorMode.Single;
                            // Id 18 sets no tempo override, so it keeps the generic tempo and the
                            // direction from the whole-keyboard switch.
                            lightData._ledMode = LedMode.XRay;

                        }
                        else if(newAnimationPattern.ID == 15)
                        {
                            lightData._ledColorMode = LedColorMode.Single;
                            lightData._ledMode = LedMode.Single_Color_Wave;
                            // Ids 15 and 16 share these tempo tables and differ only in colour
                            // mode and LED mode. For example, at tempo 0 Static gets TempoValue46,
                            // while KeyPress gets TempoValue26.
                            if (lightData._ledAnimations == LedAnimations.Static)
                            {
                                if (newAnimationPattern.Tempo == 0)
                                {
                                    lightData._ledTempo = LedTempo.TempoValue46;
                                }
                                else if (newAnimationPattern.Tempo == 1)
                                {
                                    lightData._ledTempo = LedTempo.TempoValue26;
                                }
                                else
                                {
                                    lightData._ledTempo = LedTempo.TempoValue11 ;
                                }
                            }
                            else
                            {
                                if (newAnimationPattern.Tempo == 0)
                                {
                                    lightData._ledTempo = LedTempo.TempoValue26;
                                }
                                else if (newAnimationPattern.Tempo == 1)
                                {
                                    lightData._ledTempo = LedTempo.TempoValue13;
                                }
                                else
                                {
                                    lightData._ledTempo = KeyboardDevice.LedTempo.Medium;
                                }
                            }
                        }
                        else if(newAnimationPattern.ID == 16)
                        {
                            lightData._ledColorMode = LedColorMode.Rainbow;
                            lightData._ledMode = LedMode.Rainbow_Wave;
                            if (lightData._ledAnimations == LedAnimations.Static)
                            {
                                if (newAnimationPattern.Tempo == 0)
                                {
                                    lightData._ledTempo = LedTempo.TempoValue46;
                                }
                                else if (newAnimationPattern.Tempo == 1)
                                {
                                    lightData._ledTempo = LedTempo.TempoValue26;
                                }
                                else
                                {
                                    lightData._ledTempo = LedTempo.TempoValue11;
                                }
                            }
                            else
                            {
                                if (newAnimationPattern.Tempo == 0)
                                {
                                    lightData._ledTempo = LedTempo.TempoValue26;
                                }
                                else if (newAnimationPattern.Tempo == 1)
                                {
                                    lightData._ledTempo = LedTempo.TempoValue13;
                                }
                                else
                                {
                                    lightData._ledTempo = KeyboardDevice.LedTempo.Medium;
                                }
                            }
                        }
                        else if (newAnimationPattern.ID == 9)
                        {
                            lightData._ledColorMode = LedColorMode.Single;
                            lightData._ledMode = LedMode.Reactive;
                            // Id 9 is not in the whole-keyboard id list. Unless a size rule or
                            // OnKeyPress applies, it produces per-key entries, and its tempo
                            // override applies only to KeyPress.
                            if (lightData._ledAnimations == LedAnimations.KeyPress)
                            {
                                if (newAnimationPattern.Tempo == 0)
                                {
                                    lightData._ledTempo = LedTempo.TempoValue10;
                                }
                                else if (newAnimationPattern.Tempo == 1)
                                {
                                    lightData._ledTempo = LedTempo.TempoValue7;
                                }
                                else
                                {
                                    lightData._ledTempo = LedTempo.TempoValue4;
                                }
                            }
                        }
                        else if (newAnimationPattern.ID == 0)
                        {
                            // Id 0 switches the LEDs off, but the colours, brightness and tempo
                            // set above are still sent along with it.
                            lightData._ledColorMode = LedColorMode.Single;
                            lightData._ledMode = LedMode.OFF;
                        }
                        // Ids with no branch above, such as 13, keep LightData's default mode and
                        // colour mode. They still carry the colours, brightness, repeat cycle and
                        // generic tempo set above.
                        lightData._profileId = (ProfileId)(byte)(AnimationWithCustomInfo.profileId);
                        // The requested id is kept as Item1, even for the 255 whole-keyboard
                        // entry.
                        lightDataList.Add(new Tuple<int, LightData>(ledId, lightData));
                        //full keyboard animation sets in first sequence itself so no need to go further
                        if (isFullKeyboard == true) { break; }
                    }

                }
            }
            // If at least one LED produced light data for profile 1, the device switches to its
            // first profile before the write.
            if (lightDataList.OrderBy(o => o.Item1).ToList().Count > 0 && (byte)AnimationWithCustomInfo.profileId == 1)
                _deviceManager.SettingsDevice.SetProfileId(KeyboardDevice.ProfileId.First);

            // A single write covers the whole request. A whole-keyboard batch holds exactly one
            // entry, because the break follows the first entry built.
            SetLed(lightDataList, isFullKeyboard, AnimationWithCustomInfo.isSave);
        }

        /// <summary>
        /// The compared values are never read, because any result other than false would drop a
        /// brightness change.
        /// </summary>
        private bool setGlobalBrightnessEntryDuplicateEntryFinderCallBack(
           int brightness,
           int[] brightnessCompareArray,
           IEnumerable<object> allValues)
        {
            // Brightness requests are never discarded, so every queued value reaches the device in
            // turn.
            return false;
        }

        /// <summary>
        /// Maps the queued value to one of three LED brightness levels and writes it with the
        /// whole-keyboard control call.
        /// </summary>
        private void setGlobalBrightnessEntryProcessorCallBack(int brightness)
        {
            logger?.WriteLine("Processing SetGlobalBrightnessLevel (AW PERIPHERAL DEVICE : " + _deviceManager.Model + $"): brightness={brightness}");
            // The initial value is overwritten by every switch branch, so it only satisfies
            // definite assignment.
            LedBrightness ledBrightness = LedBrightness.Level0;
            // Only 0 and 100 map exactly, to Level0 and Level9. Any other value, such as 50 or a
            // negative number, sets Level3.
            switch (brightness)
            {
                case 0:
                    ledBrightness = LedBrightness.Level0;
                    break;
                case 100:
                    ledBrightness = LedBrightness.Level9;
                    break;
                // For example, 99, 1 and 150 all end up at Level3.
                default:
                    ledBrightness = LedBrightness.Level3;
                    break;
            }
            // Brightness is always written to the first profile, whatever profile is active.
            SetWholeKeyboardLEDControl(_deviceManager, ProfileId.First, (byte)ledBrightness);
        }

        #endregion

    }
}
