/*
 * Turns lighting requests into keyboard LED commands, using the device manager's synchronized
 * queue. The constructor registers three pairs of callbacks, one pair each for custom animations,
 * predefined animations and global brightness, and keeps the delegates the queue returns. The
 * public methods only invoke those delegates and return at once. For each queued entry, a
 * duplicate finder can drop the entry when a later one covers it, and a processor maps the request
 * onto KeyboardDevice.LightData values. Both animation processors end in SetLed, which sends
 * either one whole-keyboard entry or a per-LED list through KeyboardDevice.
 */
using NorlaLia.Core.Common;
using static NorlaLia.Core.Common.ThreadedQueue;
using NorlaLia.Core.Lighting;
using SOLRATRA.FX.Core.Constant;
using SOLRATRA.FX.Core.Lighting;
using LoggerUtility;
using LoggerUtility.Factories;
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorlaLia.Core.Device
{
    /// <summary>
    /// Each processed entry reads the LED list from the device manager's LightingManager at
    /// processing time, not when it was queued. A change to the device's LEDs therefore applies to
    /// entries that are already waiting.
    /// </summary>
    internal class LightingDevice
    {
        /// <summary>
        /// Static, so every instance writes to the same logger. Each call goes through ?., so a
        /// null logger only skips the message.
        /// </summary>
        protected static readonly ILogger logger = LoggerFactory.LoggerInstance;
        /// <summary>
        /// Supplies the queue, LightingManager, SettingsDevice and Model used below, and is passed
        /// to each KeyboardDevice call. It is set once, in the constructor.
        /// </summary>
        private DeviceManager _deviceManager;

        /// <summary>
        /// Delegates returned by RegisterCallBack. Calling one puts a value on the synchronized
        /// queue, where the duplicate finder and processor registered with it handle the value
        /// later.
        /// </summary>
        private Action<AnimationWithCustomInfo> _playAnimationQueuer;
        private Action<PredefinedAnimationWithCustomInfo> _predifinedAnimationQueuer;
        private Action<int> _setGlobalBrightnessQueuer;
        private uint[] _lastMacroColors = new uint[3];

        public LightingDevice(DeviceManager deviceManager)
        {
            // Must be assigned first, since the three registrations below read SynchronizedQueue
            // through it.
            this._deviceManager = deviceManager;
            // Each registration pairs a duplicate finder with a processor for one value type. The
            // returned delegate is the only path from the public methods to that pair.
            this._playAnimationQueuer = this._deviceManager.SynchronizedQueue.RegisterCallBack<AnimationWithCustomInfo>(new DuplicateEntryFinderCallBack<AnimationWithCustomInfo>(this.playAnimationDuplicateEntryFinderCallBack), new EntryProcessorCallBack<AnimationWithCustomInfo>(this.playAnimationEntryProcessorCallBack));
            this._predifinedAnimationQueuer = this._deviceManager.SynchronizedQueue.RegisterCallBack<PredefinedAnimationWithCustomInfo>(new DuplicateEntryFinderCallBack<PredefinedAnimationWithCustomInfo>(this.predifinedAnimationDuplicateEntryFinderCallBack), new EntryProcessorCallBack<PredefinedAnimationWithCustomInfo>(this.predifinedAnimationEntryProcessorCallBack));
            this._setGlobalBrightnessQueuer = this._deviceManager.SynchronizedQueue.RegisterCallBack<int>(new DuplicateEntryFinderCallBack<int>(this.setGlobalBrightnessEntryDuplicateEntryFinderCallBack), new EntryProcessorCallBack<int>(this.setGlobalBrightnessEntryProcessorCallBack));
        }

        public void Start() { }

        public void Stop() { }

        /// <summary>
        /// Returns Success as soon as the entry is queued. The result says nothing about whether
        /// the device took the animation; that happens later, in
        /// playAnimationEntryProcessorCallBack.
        /// </summary>
        public SOLRATRA.FX.Core.Constant.Result PlayAnimation(AnimationWithCustomInfo animationWithCustomInfo)
        {

            this._playAnimationQueuer(animationWithCustomInfo);
            return Result.Success;
        }

        /// <summary>
        /// Returns true to have the queue discard this entry for a later one. Only ProfileId.First
        /// entries are checked; entries for any other profile are never discarded here. An animation
        /// with no sequences, or whose sequences hold no LEDs, is also discarded.
        /// </summary>
        private bool playAnimationDuplicateEntryFinderCallBack(
            AnimationWithCustomInfo AnimationWithCustomInfo,
            AnimationWithCustomInfo[] animationsToCompareArray,
            IEnumerable<object> allValues)
        {
            // Stays false, which keeps the entry, unless one of the discard cases below sets it.
            bool returns = false;


            // Entries for any other profile skip all checks and fall through to return false.
            if (AnimationWithCustomInfo.profileId == (int)KeyboardDevice.ProfileId.First)
            {
                SOLRATRA.FX.Core.Lighting.Animation newAnimation = AnimationWithCustomInfo.animation;


                // The ?. makes a null Sequence list compare as not greater than zero. Both a null
                // and an empty list therefore reach the discard branch at the end.
                if (newAnimation.Sequence?.Count > 0)
                {
                    // Flattens the LEDs of all sequences into one list. An LED named by two
                    // sequences appears twice, which the set comparison below ignores.
                    List<int> newAnimationAllLeds = new List<int>();
                    foreach (SOLRATRA.FX.Core.Lighting.Sequence sequence in newAnimation.Sequence)
                    {
                        var ids = sequence.LEDs;
                        foreach (int id in ids)
                        {
                            newAnimationAllLeds.Add(id);
                        }
                    }

                    // Sequences exist but none names an LED, e.g. two sequences with empty LED
                    // lists, so nothing would be lit.
                    if (newAnimationAllLeds.Count == 0)
                    {
                        logger?.WriteWarning($"[Duplicate] Discarding PlayAnimation " +
                            $"(AW PERIPHERAL DEVICE : {this._deviceManager.Model}):" +
                            $"{Environment.NewLine}{string.Format("{0}", newAnimation)}");
                        returns = true;
                    }
                    else
                    {

                        // With no later entry in the queue, the entry is kept.
                        if (animationsToCompareArray.Length > 0)
                        {
                            // A match needs a later entry with the same profile and save flag,
                            // the same LED set, and every new sequence matching some sequence of
                            // that entry. Any one such entry is enough to discard.
                            foreach (AnimationWithCustomInfo animation in animationsToCompareArray)
                            {
                                //1. profileid , issave are equal
                                if (AnimationWithCustomInfo.profileId == animation.profileId && AnimationWithCustomInfo.isSave == animation.isSave)
                                {
                                    // LED list of the later entry, flattened the same way as
                                    // newAnimationAllLeds.
                                    List<int> animation1AllLeds = new List<int>();
                                    foreach (SOLRATRA.FX.Core.Lighting.Sequence sequence in animation.animation.Sequence)
                                    {
                                        var ids = sequence.LEDs;

                                        foreach (int id in ids)
                                        {
                                            animation1AllLeds.Add(id);
                                        }
                                    }

                                    // Except yields the distinct items of one list that are
                                    // missing from the other. Both results being empty means the
                                    // two LED sets are equal, whatever the order or repeats: [1,
                                    // 2, 2] against [2, 1] gives two empty lists.
                                    List<int> leftLeds = animation1AllLeds.Except(newAnimationAllLeds).ToList();
                                    List<int> rightLeds = newAnimationAllLeds.Except(animation1AllLeds).ToList();
                                    if (!leftLeds.Any() && !rightLeds.Any())
                                    {
                                        // Counts the pairs of new sequence and later sequence that
                                        // SequenceCompare reports as equal.
                                        int subsetCount = 0;

                                        // Every new sequence is tried against every sequence of
                                        // the later entry, so the work grows with the product of
                                        // the two sequence counts.
                                        foreach (SOLRATRA.FX.Core.Lighting.Sequence newSequence in AnimationWithCustomInfo.animation.Sequence)
                                        {
                                            foreach (SOLRATRA.FX.Core.Lighting.Sequence highSequence in animation.animation.Sequence)
                                            {
                                                if (this.SequenceCompare(newSequence, highSequence))
                                                {
                                                    subsetCount++;
                                                }
                                            }
                                        }

                                        // subsetCount counts matching pairs, not distinct
                                        // sequences. If this animation has two sequences and
                                        // both match one later sequence, the count is 2 and it
                                        // is taken as a duplicate. Two identical later sequences
                                        // can also raise the count past the number of new
                                        // sequences.
                                        if (subsetCount == AnimationWithCustomInfo.animation.Sequence.Count())
                                        {
                                            // The loop does not stop here. A further matching
                                            // later entry sets true again and logs another
                                            // warning.
                                            returns = true;
                                            logger?.WriteWarning($"[Duplicate] Discarding PlayAnimation " +
                                            $"(AW PERIPHERAL DEVICE : {this._deviceManager.Model}):" +
                                            $"{Environment.NewLine}{string.Format("{0}", newAnimation)}");
                                        }
                                    }
                                }
                            }
                        }
                    }


                }
                else
                {
                    returns = true;
                    logger?.WriteWarning($"[Duplicate] Discarding PlayAnimation " +
                            $"(AW PERIPHERAL DEVICE : {this._deviceManager.Model}):" +
                            $"{Environment.NewLine}{string.Format("{0}", newAnimation)}");
                }
            }

            return returns;
        }

        /// <summary>
        /// Reports whether two sequences play the same way: same PlayOnEvent and IsLooped, same LED
        /// set, same number of actions, and action pairs matching on Effect, Brightness, Tempo and
        /// Duration. Colours are not compared, so sequences that differ only in colour count as
        /// equal.
        /// </summary>
        private bool SequenceCompare(Sequence seq1, Sequence seq2)
        {
            // Every path that fails a test leaves this false.
            bool IsEqual = false;

            List<int> seqLeds1 = new List<int>();
            List<int> seqLeds2 = new List<int>();

            List<LightingAction> Action1 = new List<LightingAction>();
            List<LightingAction> Action2 = new List<LightingAction>();




            // The cheap field checks come first. The LED and action lists are only copied when
            // both of these fields match.
            if (seq1.PlayOnEvent != seq2.PlayOnEvent)
            {
                IsEqual = false;
            }
            else if (seq1.IsLooped != seq2.IsLooped)
            {
                IsEqual = false;
            }
            else
            {
                foreach (var id in seq1.LEDs)
                {
                    seqLeds1.Add(id);
                }
                foreach (var id in seq2.LEDs)
                {
                    seqLeds2.Add(id);
                }

                // Same set test as in the duplicate finder: the order and repeats of LED ids don't
                // matter, so [4, 4, 9] equals [9, 4].
                List<int> leftLeds = seqLeds1.Except(seqLeds2).ToList();
                List<int> rightLeds = seqLeds2.Except(seqLeds1).ToList();

                if (!leftLeds.Any() && !rightLeds.Any())
                {
                    int count = 0;  //比較特效內容是否有相同的

                    // Unequal action counts end the comparison as not equal, without looking at
                    // any action.
                    if (seq1.Actions.Count == seq2.Actions.Count)
                    {
                        Action1.AddRange(seq1.Actions);
                        Action2.AddRange(seq2.Actions);
                        // Like subsetCount, count tallies matching pairs. With actions [A, B]
                        // against [A, A], A matches twice and B never, so count is 2, equal to
                        // Action1.Count, and the sequences are reported equal.
                        foreach (LightingAction a1 in Action1)
                        {
                            foreach (LightingAction a2 in Action2)
                            {
                                if (a1.Effect == a2.Effect
                                && a1.Brightness == a2.Brightness
                                && a1.Tempo == a2.Tempo
                                && a1.Duration == a2.Duration)
                                {
                                    count++;
                                }
                            }
                        }
                        // Every action must be covered by the pair count. For example, two
                        // distinct actions that each match once give 2 and pass.
                        if (count == Action1.Count)
                        {
                            IsEqual = true;
                        }
                    }
                }
            }
            return IsEqual;
        }

        /// <summary>
        /// Sends each sequence of a queued custom animation to the keyboard. Only a sequence's
        /// first action is read, and it sets colour, brightness, tempo and effect for every LED of
        /// that sequence. Sequences without actions are skipped, and each sequence with actions
        /// ends in its own SetLed call.
        /// </summary>
        private void playAnimationEntryProcessorCallBack(AnimationWithCustomInfo AnimationWithCustomInfo)
        {
            // Set per sequence. True means lightDataList holds a single entry addressed to 255
            // instead of one entry per LED.
            bool isFullKeyboard = false;
            SOLRATRA.FX.Core.Lighting.Animation animation = AnimationWithCustomInfo.animation;
            List<Tuple<int, KeyboardDevice.LightData>> lightDataList = new List<Tuple<int, KeyboardDevice.LightData>>();

            NorlaLia.Core.Lighting.LightingManager manager = this._deviceManager.LightingManager as NorlaLia.Core.Lighting.LightingManager;

            // The device's LED list. It is used to drop LED ids the device doesn't have and to
            // spot a sequence that names every LED. The return value of GetLeds is ignored.
            _ = manager.GetLeds(out IList<SOLRATRA.FX.Core.Lighting.Led> LEDs);
            _ = manager.GlobalBrightnessLevel;

            logger?.WriteLine($"Processing PlayAnimation " +
                $"(AW PERIPHERAL DEVICE : {this._deviceManager.Model}): " +
                $"{Environment.NewLine}{string.Format("{0}", animation)}");

            foreach (SOLRATRA.FX.Core.Lighting.Sequence sequence in animation.Sequence)
            {
                // Reset so that one whole-keyboard sequence doesn't carry over into the next.
                isFullKeyboard = false;
                // The ?. makes a null Actions list skip the sequence just like an empty one. This
                // also keeps Actions[0] below from being read on an empty list.
                if (sequence.Actions?.Count > 0)
                {
                    foreach (int ledId in sequence.LEDs)
                    {
                        // LED ids that are not on the device produce no entry.
                        if (LEDs.Any((Led l) => l.ID == ledId))
                        {
                            KeyboardDevice.LightData lightData;
                            // A sequence counts as whole-keyboard when it plays on key press, or
                            // when its LED count equals the device's, e.g. 104 ids on a 104-LED
                            // device. That count includes any repeated or unknown ids. Such a
                            // sequence gets one LightData addressed to 255.
                            if (sequence.LEDs.Count == LEDs.Count || sequence.PlayOnEvent == SOLRATRA.FX.Core.Constant.PlayOnEvent.OnKeyPress)
                            {
                                lightData = new KeyboardDevice.LightData(255);
                                isFullKeyboard = true;
                            }
                            else
                            {
                                lightData = new KeyboardDevice.LightData(ledId);
                            }

                            // One colour sets _color0, two or more also set _color1.
                            if (sequence.Actions[0].Color.Length == 1)
                            {
                                lightData._color0 = sequence.Actions[0].Color[0];
                            }
                            else if (sequence.Actions[0].Color.Length >= 2)
                            {
                                // Colours after the second are not used. An empty Color array
                                // matches neither branch and leaves both colours as the LightData
                                // constructor set them.
                                lightData._color0 = sequence.Actions[0].Color[0];
                                lightData._color1 = sequence.Actions[0].Color[1];
                            }

                            // Key-press sequences play once per press; any other event repeats
                            // without end.
                            if (sequence.PlayOnEvent == SOLRATRA.FX.Core.Constant.PlayOnEvent.OnKeyPress)
                            {
                                lightData._ledRepeatCycle = KeyboardDevice.LedRepeatCycle.One;
                            }
                            else
                            {
                                lightData._ledRepeatCycle = KeyboardDevice.LedRepeatCycle.Infinite;
                            }

                            // Only PlayOnEvent.Static maps to Static. Every other event,
                            // OnKeyPress or not, maps to KeyPress.
                            lightData._ledAnimations = ((sequence.PlayOnEvent == SOLRATRA.FX.Core.Constant.PlayOnEvent.Static) ? KeyboardDevice.LedAnimations.Static : KeyboardDevice.LedAnimations.KeyPress);

                            KeyboardDevice.LedBrightness ledBrightness = KeyboardDevice.LedBrightness.Level0;
                            // Brightness is scaled down by ten and cast to the enum: 75 gives 7,
                            // 100 gives 10 and 9 gives 0. The Level0 value set just above is
                            // always overwritten here.
                            ledBrightness = (KeyboardDevice.LedBrightness)((byte)(sequence.Actions[0].Brightness / 10));

                            lightData._ledBrightness = ledBrightness;
                            // Tempo 0 gives Low and 1 gives Medium. Any other value, negative ones
                            // included, gives High.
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

                            // Defaults for a plain colour effect. Pulse, below, replaces the mode
                            // and the tempo.
                            lightData._ledColorMode = KeyboardDevice.LedColorMode.Single;
                            lightData._ledMode = KeyboardDevice.LedMode.Color;


                            // Pulse replaces the tempo set above with raw values: 24, 14 and 4
                            // for tempo 0, 1 and other. Static and key-press animations get the
                            // same value.
                            if (sequence.Actions[0].Effect == SOLRATRA.FX.Core.Constant.Effect.Pulse)
                            {
                                // Pulse keeps the colours, brightness, repeat cycle and animation
                                // kind set above; it changes only the mode and the tempo.
                                lightData._ledMode = KeyboardDevice.LedMode.Pulsing;
                                if (sequence.Actions[0].Tempo == 0)
                                {
                                    if (lightData._ledAnimations == KeyboardDevice.LedAnimations.Static)
                                    {
                                        lightData._ledTempo = KeyboardDevice.LedTempo.TempoValue25;
                                    }
                                    else
                                    {
                                        lightData._ledTempo = KeyboardDevice.LedTempo.TempoValue25;
                                    }
                                }
                                else if (sequence.Actions[0].Tempo == 1)
                                {
                                    if (lightData._ledAnimations == KeyboardDevice.LedAnimations.Static)
                                    {
                                        lightData._ledTempo = KeyboardDevice.LedTempo.TempoValue15;
                                    }
                                    else
                                    {
                                        lightData._ledTempo = KeyboardDevice.LedTempo.TempoValue15;
                                    }
                                }
                                else
                                {
                                    if (lightData._ledAnimations == KeyboardDevice.LedAnimations.Static)
                                    {
                                        lightData._ledTempo = KeyboardDevice.LedTempo.TempoValue5;
                                    }
                                    else
                                    {
                                        lightData._ledTempo = KeyboardDevice.LedTempo.TempoValue5;
                                    }
                                }
                            }

                            // The profile number is narrowed to a byte and read as the keyboard's
                            // profile type.
                            lightData._profileId = (KeyboardDevice.ProfileId)((byte)AnimationWithCustomInfo.profileId);
                            // The tuple keeps the real LED id even when the LightData is addressed
                            // to 255.
                            lightDataList.Add(new Tuple<int, KeyboardDevice.LightData>(ledId, lightData));
                            // A whole-keyboard sequence needs only one entry, so the loop stops
                            // after the first LED that is found on the device.
                            if (isFullKeyboard)
                            {
                                break;
                            }
                        }
                    }

                    List<Tuple<int, KeyboardDevice.LightData>> list = lightDataList.OrderBy((Tuple<int, KeyboardDevice.LightData> o) => o.Item1).ToList();
                    // The profile switches to First only when this sequence produced at least one
                    // entry and the animation targets First. Other profiles are sent without the
                    // switch.
                    if (list.Count > 0 && AnimationWithCustomInfo.profileId == (int)KeyboardDevice.ProfileId.First)
                    {
                        // Called ahead of SetLed for each qualifying sequence, so an animation
                        // with several sequences sets the profile once per sequence.
                        this._deviceManager.SettingsDevice.SetProfileId(KeyboardDevice.ProfileId.First);
                    }
                    // lightDataList goes out in the order the sequence listed its LEDs. It is then
                    // cleared, so the next sequence starts empty and is sent by its own SetLed
                    // call.
                    this.SetLed(lightDataList, isFullKeyboard, AnimationWithCustomInfo.isSave);
                    lightDataList.Clear();
                }
            }
        }

        private void SetLogoLed(List<Tuple<int, KeyboardDevice.LightData>> lightDataList, bool isSave)
        {
            KeyboardDevice.ProfileId profileId = lightDataList[0].Item2._profileId;
            List<Tuple<int, KeyboardDevice.LightData>> newLightDataList = new List<Tuple<int, KeyboardDevice.LightData>>();

            KeyboardDevice.LightData lightData = new KeyboardDevice.LightData(7);

            lightData._ledMode = lightDataList[0].Item2._ledMode;
            lightData._color0 = lightDataList[0].Item2._color0;
            lightData._color1 = lightDataList[0].Item2._color1;
            lightData._ledTempo = lightDataList[0].Item2._ledTempo;
            lightData._ledBrightness = lightDataList[0].Item2._ledBrightness;
            lightData._ledRepeatCycle = lightDataList[0].Item2._ledRepeatCycle;
            lightData._ledAnimations = lightDataList[0].Item2._ledAnimations;
            lightData._ledColorMode = lightDataList[0].Item2._ledColorMode;

            newLightDataList.Add(new Tuple<int, KeyboardDevice.LightData>(7, lightData));
            KeyboardDevice.SetPKRGBLed(this._deviceManager, profileId, newLightDataList, isSave);
        }

        /// <summary>
        /// Sends the LightData of one sequence or one predefined animation, and sends nothing for
        /// an empty list. The profile is read from the first entry; each processor stamps every
        /// entry of a list with the same profileId, so that value holds for all entries.
        /// </summary>
        private void SetLed(List<Tuple<int, KeyboardDevice.LightData>> lightDataList, bool isFullKeyboard, bool isSave)
        {
            if (lightDataList.Count == 0)
            {
                return;
            }
            KeyboardDevice.ProfileId profileId = lightDataList[0].Item2._profileId;
            // SetFullKeyboardLed takes no save flag, so isSave reaches the device only on the
            // per-LED path through SetPKRGBLed.
            if (isFullKeyboard)
            {
                KeyboardDevice.SetFullKeyboardLed(this._deviceManager, profileId, lightDataList);
                return;
            }
            KeyboardDevice.SetPKRGBLed(this._deviceManager, profileId, lightDataList, isSave);
        }

        /// <summary>
        /// Like PlayAnimation, returns Success once the entry is queued. The processing happens
        /// later, in predifinedAnimationEntryProcessorCallBack.
        /// </summary>
        public SOLRATRA.FX.Core.Constant.Result PlayCustomizedPredifinedAnimation(PredefinedAnimationWithCustomInfo animationWithCustomInfo)
        {
            this._predifinedAnimationQueuer(animationWithCustomInfo);
            return Result.Success;
        }

        /// <summary>
        /// Returns true to discard the entry. As with custom animations, only ProfileId.First is
        /// checked, and an animation with no LEDs is discarded. A duplicate needs the same profile,
        /// save flag, PlayOnEvent and LED set, compared as sets. The ID, colours, tempo and
        /// brightness are not compared: the later entry, which is the one played, sets the same
        /// LEDs.
        /// </summary>
        private bool predifinedAnimationDuplicateEntryFinderCallBack(
            PredefinedAnimationWithCustomInfo AnimationWithCustomInfo,
            PredefinedAnimationWithCustomInfo[] animationsToCompareArray,
            IEnumerable<object> allValues)
        {
            // As on the custom path, only ProfileId.First entries can be discarded; the rest
            // return false.
            bool returns = false;
            if (AnimationWithCustomInfo.profileId == (int)KeyboardDevice.ProfileId.First)
            {
                PredefinedAnimation animation = AnimationWithCustomInfo.animation;

                // A null or empty LED list falls through to the else branch and is discarded.
                if (animation.LEDs?.Count > 0)
                {
                    // A predefined animation names its LEDs directly, so the list is used as it
                    // is, with no flattening.
                    IList<int> newAnimationAllLeds = animation.LEDs;

                    if (newAnimationAllLeds.Count == 0)
                    {
                        returns = true;
                        logger?.WriteWarning($"[Duplicate] Discarding PlayCustomizedPredifinedAnimation " +
                            $"(AW PERIPHERAL DEVICE : {this._deviceManager.Model}):" +
                            $"{Environment.NewLine}{string.Format("{0}", animation)}");
                    }
                    else
                    {
                        // With no later entry in the queue, the entry is kept.
                        if (animationsToCompareArray.Length > 0)
                        {
                            //1. LED's Enablings are equal

                            foreach (PredefinedAnimationWithCustomInfo anim in animationsToCompareArray)
                            {
                                if (AnimationWithCustomInfo.profileId == anim.profileId
                                && AnimationWithCustomInfo.isSave == anim.isSave
                                && AnimationWithCustomInfo.animation.PlayOnEvent == anim.animation.PlayOnEvent)
                                {
                                    IList<int> animationAllLeds = anim.animation.LEDs;

                                    // Set test with Except, as for custom animations: [3, 5] and
                                    // [5, 3, 3] count as equal.
                                    List<int> leftLeds = animationAllLeds.Except(newAnimationAllLeds).ToList();
                                    List<int> rightLeds = newAnimationAllLeds.Except(animationAllLeds).ToList();

                                    if (!leftLeds.Any() && !rightLeds.Any())
                                    {
                                        // There is no break, so each matching later entry logs its
                                        // own warning.
                                        returns = true;
                                        logger?.WriteWarning($"[Duplicate] Discarding PlayCustomizedPredifinedAnimation " +
                                            $"(AW PERIPHERAL DEVICE : {this._deviceManager.Model}):" +
                                            $"{Environment.NewLine}{string.Format("{0}", animation)}");
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    returns = true;
                    logger?.WriteWarning($"[Duplicate] Discarding PlayCustomizedPredifinedAnimation " +
                            $"(AW PERIPHERAL DEVICE : {this._deviceManager.Model}):" +
                            $"{Environment.NewLine}{string.Format("{0}", animation)}");
                }
            }
            return returns;
        }

        /// <summary>
        /// Sends a queued predefined animation to the keyboard. Its ID picks the LED mode and, for
        /// some IDs, a tempo table; PlayOnEvent picks the repeat cycle and the animation kind.
        /// Unlike the custom path, one SetLed call covers the whole animation.
        /// </summary>
        private void predifinedAnimationEntryProcessorCallBack(PredefinedAnimationWithCustomInfo animationWithCustomInfo)
        {
            bool isFullKeyboard = false;
            PredefinedAnimation animation = animationWithCustomInfo.animation;
            List<Tuple<int, KeyboardDevice.LightData>> lightDataList = new List<Tuple<int, KeyboardDevice.LightData>>();
            NorlaLia.Core.Lighting.LightingManager lightingManager = this._deviceManager.LightingManager as NorlaLia.Core.Lighting.LightingManager;

            IList<SOLRATRA.FX.Core.Lighting.Led> LEDs;
            _ = lightingManager.GetLeds(out LEDs);
            int brightness = lightingManager.GlobalBrightnessLevel;

            logger?.WriteLine($"Processing PlayCustomizedPredifinedAnimation " +
                $"(AW PERIPHERAL DEVICE : {this._deviceManager.Model}): " +
                $"{Environment.NewLine}{string.Format("{0}", animation)}");

            // Each LED id the animation lists is tried in order; ids that are not on the device
            // are skipped.
            foreach (int ledId in animation.LEDs)
            {
                // ID 255 yields no entries at all. SetLed then gets an empty list and sends
                // nothing, and the profile is not switched.
                if (LEDs.Any((Led l) => l.ID == ledId) && animation.ID != 255)
                {
                    KeyboardDevice.LightData lightData;
                    var ledCounter = LEDs.Count;

                    //Led enables
                    if (animation.ID == 19 || animation.ID == 14 || animation.ID == 12 || animation.ID == 17 || animation.ID == 15 || animation.ID == 10 || animation.ID == 18 || animation.LEDs.Count == ledCounter || animation.PlayOnEvent == SOLRATRA.FX.Core.Constant.PlayOnEvent.OnKeyPress)
                    {
                        lightData = new KeyboardDevice.LightData(255);
                        isFullKeyboard = true;

                        // Direction is set only for whole-keyboard entries. Per-LED entries keep
                        // whatever direction the LightData constructor gives.
                        switch (animation.Direction)
                        {
                            case SOLRATRA.FX.Core.Constant.Direction.None:
                                lightData.ledAnimationDirection = KeyboardDevice.LedAnimationDirection.NotSupported;
                                break;
                            case SOLRATRA.FX.Core.Constant.Direction.LeftToRight:
                                lightData.ledAnimationDirection = KeyboardDevice.LedAnimationDirection.LeftToRight;
                                break;
                            case SOLRATRA.FX.Core.Constant.Direction.RightToLeft:
                                lightData.ledAnimationDirection = KeyboardDevice.LedAnimationDirection.RightToLeft;
                                break;
                            // UpToDown maps to TopToBottom and DownToUp to BottomToTop. The two
                            // CenterOutside values reuse these vertical directions.
                            case SOLRATRA.FX.Core.Constant.Direction.UpToDown:
                                lightData.ledAnimationDirection = KeyboardDevice.LedAnimationDirection.TopToBottom;
                                break;
                            case SOLRATRA.FX.Core.Constant.Direction.DownToUp:
                                lightData.ledAnimationDirection = KeyboardDevice.LedAnimationDirection.BottomToTop;
                                break;
                            case SOLRATRA.FX.Core.Constant.Direction.CenterOutsideRight:
                                lightData.ledAnimationDirection = KeyboardDevice.LedAnimationDirection.TopToBottom;
                                break;
                            case SOLRATRA.FX.Core.Constant.Direction.CenterOutsideLeft:
                                lightData.ledAnimationDirection = KeyboardDevice.LedAnimationDirection.BottomToTop;
                                break;
                            // Any Direction value not listed above falls back to LeftToRight.
                            default:
                                lightData.ledAnimationDirection = KeyboardDevice.LedAnimationDirection.LeftToRight;
                                break;
                        }
                    }
                    else
                    {
                        lightData = new KeyboardDevice.LightData(ledId);
                    }
                    // Null Colors leaves both colours unset. One colour sets _color0, and two or
                    // more also set _color1, as on the custom path.
                    if (animation.Colors != null)
                    {
                        if (animation.Colors.Length == 1)
                        {
                            lightData._color0 = animation.Colors[0];
                        }
                        else if (animation.Colors.Length >= 2)
                        {
                            lightData._color0 = animation.Colors[0];
                            lightData._color1 = animation.Colors[1];
                        }
                    }

                    // Key press plays once; any other event repeats without end, as for custom
                    // sequences.
                    if (animation.PlayOnEvent == SOLRATRA.FX.Core.Constant.PlayOnEvent.OnKeyPress)
                    {
                        lightData._ledRepeatCycle = KeyboardDevice.LedRepeatCycle.One;
                    }
                    else
                    {
                        lightData._ledRepeatCycle = KeyboardDevice.LedRepeatCycle.Infinite;
                    }

                    lightData._ledAnimations = ((animation.PlayOnEvent == SOLRATRA.FX.Core.Constant.PlayOnEvent.Static) ? KeyboardDevice.LedAnimations.Static : KeyboardDevice.LedAnimations.KeyPress);
                    KeyboardDevice.LedBrightness ledBrightness = KeyboardDevice.LedBrightness.Level0;
                    // Same scaling as for custom animations: Brightness 40 gives 4, and Level0
                    // above is always overwritten.
                    ledBrightness = (KeyboardDevice.LedBrightness)((byte)(animation.Brightness / 10));
                    lightData._ledBrightness = ledBrightness;
                    // The ID chain below sets the mode, and every branch uses Single colour mode.
                    // Tempo is set only where a branch has a switch; otherwise it stays as the
                    // LightData constructor set it.
                    if (animation.ID == 7)
                    {
                        lightData._ledColorMode = KeyboardDevice.LedColorMode.Single;
                        lightData._ledMode = KeyboardDevice.LedMode.Breathing;

                        // Both animation kinds use the same table: tempo 0, 1 and any other value
                        // give TempoValue54, TempoValue29 and TempoValue11.
                        if (lightData._ledAnimations == KeyboardDevice.LedAnimations.Static)
                        {
                            switch (animation.Tempo)
                            {
                                case 0:
                                    lightData._ledTempo = KeyboardDevice.LedTempo.TempoValue54;
                                    break;
                                case 1:
                                    lightData._ledTempo = KeyboardDevice.LedTempo.TempoValue29;
                                    break;
                                default:
                                    lightData._ledTempo = KeyboardDevice.LedTempo.TempoValue11;
                                    break;
                            }
                        }
                        else
                        {
                            switch (animation.Tempo)
                            {
                                case 0:
                                    lightData._ledTempo = KeyboardDevice.LedTempo.TempoValue54;
                                    break;
                                case 1:
                                    lightData._ledTempo = KeyboardDevice.LedTempo.TempoValue29;
                                    break;
                                default:
                                    lightData._ledTempo = KeyboardDevice.LedTempo.TempoValue11;
                                    break;
                            }
                        }
                    }
                    else if (animation.ID == 10)
                    {
                        lightData._ledColorMode = KeyboardDevice.LedColorMode.Single;
                        lightData._ledMode = KeyboardDevice.LedMode.Single_Color_Raindrops;
                        // Tempo is set only for key-press entries, so a Static entry with this ID
                        // keeps the constructor's tempo. Tempo 0, 1 and any other value give
                        // TempoValue13, Medium and TempoValue6, the same table that IDs 12 and 14
                        // use.
                        if (lightData._ledAnimations == KeyboardDevice.LedAnimations.KeyPress)
                        {
                            switch (animation.Tempo)
                            {
                                case 0:
                                    lightData._ledTempo = KeyboardDevice.LedTempo.TempoValue13;
                                    break;
                                case 1:
                                    lightData._ledTempo = KeyboardDevice.LedTempo.Medium;
                                    break;
                                default:
                                    lightData._ledTempo = KeyboardDevice.LedTempo.TempoValue6;
                                    break;
                            }
                        }
                    }
                    else if (animation.ID == 12)
                    {
                        lightData._ledColorMode = KeyboardDevice.LedColorMode.Single;
                        lightData._ledMode = KeyboardDevice.LedMode.Arrows;
                        if (lightData._ledAnimations == KeyboardDevice.LedAnimations.KeyPress)
                        {
                            switch (animation.Tempo)
                            {
                                case 0:
                                    lightData._ledTempo = KeyboardDevice.LedTempo.TempoValue13;
                                    break;
                                case 1:
                                    lightData._ledTempo = KeyboardDevice.LedTempo.Medium;
                                    break;
                                default:
                                    lightData._ledTempo = KeyboardDevice.LedTempo.TempoValue6;
                                    break;
                            }
                        }
                    }
                    else if (animation.ID == 14)
                    {
                        lightData._ledColorMode = KeyboardDevice.LedColorMode.Single;
                        lightData._ledMode = KeyboardDevice.LedMode.Fireworks;
                        if (lightData._ledAnimations == KeyboardDevice.LedAnimations.KeyPress)
                        {
                            switch (animation.Tempo)
                            {
                                case 0:
                                    lightData._ledTempo = KeyboardDevice.LedTempo.TempoValue13;
                                    break;
                                case 1:
                                    lightData._ledTempo = KeyboardDevice.LedTempo.Medium;
                                    break;
                                default:
                                    lightData._ledTempo = KeyboardDevice.LedTempo.TempoValue6;
                                    break;
                            }
                        }
                    }
                    else if (animation.ID == 17)
                    {
                        lightData._ledColorMode = KeyboardDevice.LedColorMode.Single;
                        lightData._ledMode = KeyboardDevice.LedMode.Scanner;
                        // Scanner has separate tables. Static uses TempoValue10, TempoValue5 and
                        // TempoValue3 for tempo 0, 1 and other. Key press uses the TempoValue13,
                        // Medium, TempoValue6 table of IDs 10, 12 and 14.
                        if (lightData._ledAnimations == KeyboardDevice.LedAnimations.Static)
                        {
                            switch (animation.Tempo)
                            {
                                case 0:
                                    lightData._ledTempo = KeyboardDevice.LedTempo.TempoValue10;
                                    break;
                                case 1:
                                    lightData._ledTempo = KeyboardDevice.LedTempo.TempoValue5;
                                    break;
                                default:
                                    lightData._ledTempo = KeyboardDevice.LedTempo.TempoValue3;
                                    break;
                            }
                        }
                        else
                        {
                            switch (animation.Tempo)
                            {
                                case 0:
                                    lightData._ledTempo = KeyboardDevice.LedTempo.TempoValue13;
                                    break;
                                case 1:
                                    lightData._ledTempo = KeyboardDevice.LedTempo.Medium;
                                    break;
                                default:
                                    lightData._ledTempo = KeyboardDevice.LedTempo.TempoValue6;
                                    break;
                            }
                        }
                    }
                    else if (animation.ID == 18)
                    {
                        // XRay sets no tempo for either animation kind.
                        lightData._ledColorMode = KeyboardDevice.LedColorMode.Single;
                        lightData._ledMode = KeyboardDevice.LedMode.XRay;
                    }
                    else if (animation.ID == 15)
                    {
                        lightData._ledColorMode = KeyboardDevice.LedColorMode.Single;
                        lightData._ledMode = KeyboardDevice.LedMode.Single_Color_Wave;

                        // Static and key-press waves use different tables. For tempo 0, 1 and
                        // other, Static gets TempoValue46, 26 and 11, and key press gets
                        // TempoValue26, TempoValue13 and Medium.
                        if (lightData._ledAnimations == KeyboardDevice.LedAnimations.Static)
                        {
                            switch (animation.Tempo)
                            {
                                case 0:
                                    lightData._ledTempo = KeyboardDevice.LedTempo.TempoValue46;
                                    break;
                                case 1:
                                    lightData._ledTempo = KeyboardDevice.LedTempo.TempoValue26;
                                    break;
                                default:
                                    lightData._ledTempo = KeyboardDevice.LedTempo.TempoValue11;
                                    break;
                            }
                        }
                        else
                        {
                            switch (animation.Tempo)
                            {
                                case 0:
                                    lightData._ledTempo = KeyboardDevice.LedTempo.TempoValue26;
                                    break;
                                case 1:
                                    lightData._ledTempo = KeyboardDevice.LedTempo.TempoValue13;
                                    break;
                                default:
                                    lightData._ledTempo = KeyboardDevice.LedTempo.Medium;
                                    break;
                            }
                        }
                    }
                    else if (animation.ID == 9)
                    {
                        lightData._ledColorMode = KeyboardDevice.LedColorMode.Single;
                        lightData._ledMode = KeyboardDevice.LedMode.Reactive;
                        // Reactive gets a tempo only on key press: TempoValue10, TempoValue7 and
                        // TempoValue4 for tempo 0, 1 and other.
                        if (lightData._ledAnimations == KeyboardDevice.LedAnimations.KeyPress)
                        {
                            switch (animation.Tempo)
                            {
                                case 0:
                                    lightData._ledTempo = KeyboardDevice.LedTempo.TempoValue10;
                                    break;
                                case 1:
                                    lightData._ledTempo = KeyboardDevice.LedTempo.TempoValue7;
                                    break;
                                default:
                                    lightData._ledTempo = KeyboardDevice.LedTempo.TempoValue4;
                                    break;
                            }
                        }
                    }
                    else if (animation.ID == 0)
                    {
                        lightData._ledColorMode = KeyboardDevice.LedColorMode.Single;
                        // ID 0 sets the mode to OFF. Colours, brightness and repeat cycle are
                        // still filled in above.
                        lightData._ledMode = KeyboardDevice.LedMode.OFF;
                    }
                    else
                    {
                        // Every other ID, 19 included, is a plain colour effect with the
                        // constructor's tempo.
                        lightData._ledColorMode = KeyboardDevice.LedColorMode.Single;
                        lightData._ledMode = KeyboardDevice.LedMode.Color;
                    }
                    lightData._profileId = (KeyboardDevice.ProfileId)((byte)animationWithCustomInfo.profileId);
                    lightDataList.Add(new Tuple<int, KeyboardDevice.LightData>(ledId, lightData));
                    // A whole-keyboard animation needs only the first LED that is found on the
                    // device.
                    if (isFullKeyboard)
                    {
                        break;
                    }
                }
            }

            List<Tuple<int, KeyboardDevice.LightData>> list = lightDataList.OrderBy((Tuple<int, KeyboardDevice.LightData> o) => o.Item1).ToList();
            // Profile First is selected only when at least one entry was built and the animation
            // targets First.
            if (list.Count > 0 && animationWithCustomInfo.profileId == (int)KeyboardDevice.ProfileId.First)
            {
                this._deviceManager.SettingsDevice.SetProfileId(KeyboardDevice.ProfileId.First);
            }
            // Called once for the whole animation, even with an empty list, which SetLed ignores.
            this.SetLed(lightDataList, isFullKeyboard, animationWithCustomInfo.isSave);
        }

        private bool setDeviceLightsDuplicateEntryFinderCallBack(bool goDark, bool[] goDarkCompareArray, IEnumerable<object> allValues)
        {
            return false;
        }

        public void SetDeviceLights(bool goDark)
        {
        }

        /// <summary>
        /// Queues the level. The device is written later, by
        /// setGlobalBrightnessEntryProcessorCallBack.
        /// </summary>
        public void SetGlobalBrightness(int brightness)
        {
            this._setGlobalBrightnessQueuer(brightness);
        }

        /// <summary>
        /// Always false, so every queued brightness is kept and processed in turn.
        /// </summary>
        private bool setGlobalBrightnessEntryDuplicateEntryFinderCallBack(int brightness, int[] brightnessCompareArray, IEnumerable<object> allValues)
        {
            return false;
        }

        /// <summary>
        /// Maps the queued level onto three fixed steps and writes the step for the whole keyboard,
        /// always for ProfileId.First.
        /// </summary>
        private void setGlobalBrightnessEntryProcessorCallBack(int brightness)
        {
            KeyboardDevice.LedBrightness ledBrightness = KeyboardDevice.LedBrightness.Level0;
            logger?.WriteLine("Processing SetGlobalBrightnessLevel (AW PERIPHERAL DEVICE : " + this._deviceManager.Model + $"): brightness={brightness}");
            // Only 0 and 100 are matched exactly. Any other value, e.g. 50, 99 or a negative
            // number, becomes Level3.
            switch (brightness)
            {
                case 0:
                    ledBrightness = KeyboardDevice.LedBrightness.Level0;
                    break;
                case 100:
                    ledBrightness = KeyboardDevice.LedBrightness.Level9;
                    break;
                default:
                    ledBrightness = KeyboardDevice.LedBrightness.Level3;
                    break;
            }
            // The enum value is passed to the device call as a byte.
            KeyboardDevice.SetWholeKeyboardLEDControl(this._deviceManager, KeyboardDevice.ProfileId.First, (byte)ledBrightness);
        }

        public void SetColorsForMacroModes(uint[] newColors, int profileId)
        {
        }

        private class MacroModesColorsWithProfileId
        {
        }
    }
}
