/*
 * Turns lighting requests into headset backlight commands through the device manager's
 * synchronized queue. The constructor registers three entry types, each with a duplicate finder
 * and a processor, and keeps the enqueue delegates that registration returns; the public methods
 * only enqueue and return. Processing maps an entry's effect, colours and tempo onto backlit
 * settings, scales brightness by the lighting manager's global level, and passes the result to
 * SetAnimation with the entry's save flag and profile number. A custom or predefined animation
 * with nothing of its own type to compare against is dropped when a value of the other kind is
 * present.
 */
using SOLRATRA.FX.Core.Constant;
using SOLRATRA.FX.Core.Lighting;
using SOLRATRA.FX.Core.Macro;
using NorlaLia.Core.Common;
using NorlaLia.Core.Device;
using NorlaLia.Core.Lighting;
using NorlaLia.Core.Profile;
using LoggerUtility.Factories;
using System;
using System.Collections.Generic;
using System.Linq;
using static NorlaLia.Core.Device.HeadsetDevice;

namespace NorlaLia.Core.Device
{
    /// <summary>
    /// Holds no lighting state beyond the manager and the three delegates. The global brightness
    /// level is read when an entry is processed, not when it is requested.
    /// </summary>
    internal class LightingDevice
    {
        DeviceManager _deviceManager;
        /// <summary>
        /// Enqueue delegate returned by RegisterCallBack; calling it hands the entry to the queue
        /// that pairs it with the finder and processor registered alongside it.
        /// </summary>
        Action<AnimationWithCustomInfo> _playAnimationQueuer;
        Action<PredefinedAnimationWithCustomInfo> _predifinedAnimationQueuer;
        Action<bool> _setDeviceLightsQueuer;
        /// <summary>
        /// Percentage applied to the requested brightness when the global level is neither Full nor
        /// Off, so 80 becomes 35*80/100 = 28.
        /// </summary>
        private const int GODIM_BRIGHTNESS_PERCENTAGE = 35;

        protected static readonly LoggerUtility.ILogger logger = LoggerFactory.LoggerInstance;

        public LightingDevice(DeviceManager deviceManager)
        {
            // Obtain messages queuers
            _deviceManager = deviceManager;
            // Each finder returns true to drop an incoming entry, and the processor registered
            // with it acts on the entries that are kept.
            _playAnimationQueuer = _deviceManager.SynchronizedQueue.RegisterCallBack<AnimationWithCustomInfo>(playAnimationDuplicateEntryFinderCallBack, playAnimationEntryProcessorCallBack);
            _predifinedAnimationQueuer = _deviceManager.SynchronizedQueue.RegisterCallBack<PredefinedAnimationWithCustomInfo>(predifinedAnimationDuplicateEntryFinderCallBack, predifinedAnimationEntryProcessorCallBack);
            _setDeviceLightsQueuer = _deviceManager.SynchronizedQueue.RegisterCallBack<bool>(setDeviceLightsDuplicateEntryFinderCallBack, setDeviceLightsEntryProcessorCallBack);
        }

        public void Start()
        {
        }

        public void Stop()
        {
        }

        public Result PlayAnimation(AnimationWithCustomInfo animationWithCustomInfo)
        {
            // Queued only when the first sequence has at least one action, which the processor
            // relies on when it reads Sequence[0].Actions[0]. A null anywhere in the chain makes
            // the comparison false and skips queuing.
            if (animationWithCustomInfo?.animation?.Sequence?.Count > 0 && animationWithCustomInfo?.animation?.Sequence[0]?.Actions?.Count > 0)
            {
                _playAnimationQueuer(animationWithCustomInfo);
            }
            // Success is returned whether or not the animation was queued, and before anything
            // reaches the headset.
            return Result.Success;
        }

        public Result PlayCustomizedPredifinedAnimation(PredefinedAnimationWithCustomInfo predefinedAnimationWihtCustomInfo)
        {
            // Queued without checks; an ID the processor does not recognise is dropped when it is
            // processed.
            _predifinedAnimationQueuer(predefinedAnimationWihtCustomInfo);
            return Result.Success;
        }

        /// <summary>
        /// not in use atm
        /// </summary>
        public void SetColorsForMacroModes(uint[] newColors, int profileId)
        {

        }

        public void SetDeviceLights(bool goDark)
        {
            _setDeviceLightsQueuer(goDark);
        }

        /// <summary>
        /// not in use
        /// </summary>
        public void SetGlobalBrightness(int brightness)
        {

        }

        /// <summary>
        /// Returns true to drop the incoming animation. With entries to compare, it is dropped only
        /// when all of them share its isSave flag: compared flags [true, true] with an incoming
        /// true drop it, while [true, false] keep it. With none to compare, it is dropped when any
        /// value in allValues is exactly a PredefinedAnimationWithCustomInfo; the type check is
        /// exact, so subclasses do not match.
        /// </summary>
        private bool playAnimationDuplicateEntryFinderCallBack(AnimationWithCustomInfo animationWithCustomInfo, AnimationWithCustomInfo[] animationsToCompareArray, IEnumerable<object> allValues)
        {
            bool discardEntry = false;

            if (animationsToCompareArray.Length > 0)
            {
                discardEntry = true;

                foreach (AnimationWithCustomInfo e in animationsToCompareArray)
                {
                    if (e.isSave != animationWithCustomInfo.isSave)
                    {
                        discardEntry = false;
                        break;
                    }
                }
            }

            else if (allValues.Any(a => a.GetType() == typeof(PredefinedAnimationWithCustomInfo)))
            {
                discardEntry = true;
                logger?.WriteWarning("[Duplicate] Discarding PlayAnimation (AW PERIPHERAL DEVICE : " + _deviceManager.Model + "):" + Environment.NewLine + $"{animationWithCustomInfo.animation}");
            }
            return discardEntry;
        }

        private void playAnimationEntryProcessorCallBack(AnimationWithCustomInfo animationWithCustomInfo)
        {
            Animation animation = animationWithCustomInfo.animation;

            // Only the first action of the first sequence is used; later actions and sequences are
            // ignored.
            LightingAction action = animationWithCustomInfo.animation.Sequence[0].Actions[0];

            logger?.WriteLine("Processing PlayAnimation (AW PERIPHERAL DEVICE : " + _deviceManager.Model + "):" + Environment.NewLine + $"{animation}");

            // The seven colour slots start at zero, so any slot a branch below leaves unfilled is
            // sent as 0.
            uint[] BacklitColors = new uint[7];
            BacklitDuration Duration;
            BacklitColor AnimSingleColorCode;
            BacklitTempo Tempo = BacklitTempo.Medium;

            // A tempo matching none of the three levels keeps the Medium default.
            if (action.Tempo == (int)Tempo_Level_Enum.LOW)
                Tempo = BacklitTempo.Low;
            else if (action.Tempo == (int)Tempo_Level_Enum.MED)
                Tempo = BacklitTempo.Medium;
            else if (action.Tempo == (int)Tempo_Level_Enum.HIGH)
                Tempo = BacklitTempo.High;

            Duration = BacklitDuration.Unlimited;

            BacklitMode AnimationMode;

            // Color maps to a single static colour, Morph to two colours, and every other
            // effect falls back to Pulse.
            if (action.Effect == SOLRATRA.FX.Core.Constant.Effect.Color)
            {
                AnimationMode = BacklitMode.Color;
                AnimSingleColorCode = BacklitColor.Single;
                // With a null or empty colour array, slot 0 stays 0.
                if (action.Color?.Length >= 1)
                {
                    BacklitColors[0] = action.Color[0];
                }
            }
            else if (action.Effect == SOLRATRA.FX.Core.Constant.Effect.Morph)
            {
                AnimationMode = BacklitMode.Morphing;
                AnimSingleColorCode = BacklitColor.TwoColor;
                // Morph fills slots only when at least two colours are given; with a single
                // colour, every slot stays 0.
                if (action.Color?.Length >= 2)
                {
                    BacklitColors[0] = action.Color[0];
                    BacklitColors[1] = action.Color[1];
                    BacklitColors[2] = 0; // transitional color for morphing effect
                }
            }
            else
            {
                // Every effect other than Color and Morph is sent as a single-colour pulse.
                AnimationMode = BacklitMode.Pulse;
                AnimSingleColorCode = BacklitColor.Single;
                if (action.Color?.Length >= 1)
                {
                    BacklitColors[0] = action.Color[0];
                    BacklitColors[1] = 0;
                    BacklitColors[2] = 0; // not used in pulse mode
                }
            }

            // The direct cast requires LightingManager to be a LightingManager instance, or it
            // throws.
            var globalBrightnessLevel = ((LightingManager)_deviceManager.LightingManager).GlobalBrightnessLevel;
            int adjustedBrightness = 0;
            // Full keeps the requested brightness (100*b/100 = b) and Off forces 0. Any other
            // level scales to 35 percent with integer truncation, so 50 becomes 1750/100 = 17.
            if (globalBrightnessLevel == (int)GlobalBrightnessLevel.Full)
            {
                adjustedBrightness = 100 * action.Brightness / 100;
            }
            else if (globalBrightnessLevel == (int)GlobalBrightnessLevel.Off)
            {
                adjustedBrightness = 0;
            }
            else
            {
                adjustedBrightness = GODIM_BRIGHTNESS_PERCENTAGE * action.Brightness / 100;
            }

            logger?.WriteLine("Play Animation");
            // profileId is cut to its low byte before it becomes a ProfileNo, so 257 becomes 1. A
            // false result is only logged, and the entry is not retried.
            if (SetAnimation(_deviceManager, adjustedBrightness, BacklitColors,
                AnimSingleColorCode, AnimationMode, Tempo, Duration,
                animationWithCustomInfo.isSave, (ProfileNo)(byte)animationWithCustomInfo.profileId) != true)
            {
                logger?.WriteError("Headset command SetAnimation Failed!!!!");
            }
        }

        /// <summary>
        /// Mirrors the custom-animation finder. The incoming entry is dropped when every compared
        /// entry shares its isSave flag, or, with nothing to compare, when any value in allValues
        /// is exactly an AnimationWithCustomInfo.
        /// </summary>
        private bool predifinedAnimationDuplicateEntryFinderCallBack(PredefinedAnimationWithCustomInfo animationWithCustomInfo, PredefinedAnimationWithCustomInfo[] animationsToCompareArray, IEnumerable<object> allValues)
        {
            bool discardEntry = false;

            if (animationsToCompareArray.Length > 0)
            {
                discardEntry = true;

                foreach (PredefinedAnimationWithCustomInfo e in animationsToCompareArray)
                {
                    if (e.isSave != animationWithCustomInfo.isSave)
                    {
                        discardEntry = false;
                        break;
                    }
                }
            }

            else if (allValues.Any(a => a.GetType() == typeof(AnimationWithCustomInfo)))
            {
                discardEntry = true;
                logger?.WriteWarning("[Duplicate] Discarding PlayCustomizedPredifinedAnimation (AW PERIPHERAL DEVICE : " + _deviceManager.Model + "):" + Environment.NewLine + $"{animationWithCustomInfo.animation}");
            }
            return discardEntry;
        }

        private void predifinedAnimationEntryProcessorCallBack(PredefinedAnimationWithCustomInfo animationWithCustomInfo)
        {
            PredefinedAnimation animation = animationWithCustomInfo.animation;

            logger?.WriteLine("Processing PlayCustomizedPredifinedAnimation (AW PERIPHERAL DEVICE : " + _deviceManager.Model + "): " + Environment.NewLine + $"{animation}");

            uint[] BacklitColors = new uint[7];
            BacklitDuration Duration;
            BacklitColor AnimSingleColorCode;
            BacklitTempo Tempo = BacklitTempo.Medium;
            // Fixed colours sent for the SolidColorBlue and SolidColorGreen cases.
            UInt32 DefaultBlueColor = 0xFF00F0F0;
            UInt32 DefaultGreenColor = 0xFF00FF00;

            // The tempo is cast to the backlit enum through a byte, so values above 255 wrap: 258
            // becomes 2.
            Tempo = (BacklitTempo)(byte)animation.Tempo;

            Duration = BacklitDuration.Unlimited;

            BacklitMode AnimationMode = BacklitMode.Off;

            // Each known ID sets its own colour kind and slots; the two rainbow cases clear all
            // seven slots explicitly.
            if (animation.ID == (int)PredefinedAnimationID.RainbowStrob)
            {
                AnimSingleColorCode = BacklitColor.Rainbow;
                BacklitColors[0] = 0x00000000;
                BacklitColors[1] = 0x00000000;
                BacklitColors[2] = 0x00000000;
                BacklitColors[3] = 0x00000000;
                BacklitColors[4] = 0x00000000;
                BacklitColors[5] = 0x00000000;
                BacklitColors[6] = 0x00000000;
            }
            else if (animation.ID == (int)PredefinedAnimationID.BasicBreathing)
            {
                AnimationMode = BacklitMode.Breathing;
                AnimSingleColorCode = BacklitColor.Single;
                // Breathing uses the first given colour; without colours, every slot stays 0.
                if (animation.Colors?.Length >= 1)
                {
                    BacklitColors[0] = animation.Colors[0];
                    BacklitColors[1] = 0x00000000;
                    BacklitColors[2] = 0x00000000;
                }
            }
            else if (animation.ID == (int)PredefinedAnimationID.Spectrum)
            {
                AnimationMode = BacklitMode.Spectrum;
                AnimSingleColorCode = BacklitColor.Rainbow;
                BacklitColors[0] = 0x00000000;
                BacklitColors[1] = 0x00000000;
                BacklitColors[2] = 0x00000000;
                BacklitColors[3] = 0x00000000;
                BacklitColors[4] = 0x00000000;
                BacklitColors[5] = 0x00000000;
                BacklitColors[6] = 0x00000000;
            }
            else if (animation.ID == (int)PredefinedAnimationID.SolidColorGreen)
            {
                AnimationMode = BacklitMode.Color;
                AnimSingleColorCode = BacklitColor.Single;
                BacklitColors[0] = DefaultGreenColor;
            }
            else if (animation.ID == (int)PredefinedAnimationID.SolidColorBlue)
            {
                AnimationMode = BacklitMode.StaticDefaultBlue;
                AnimSingleColorCode = BacklitColor.Single;
                BacklitColors[0] = DefaultBlueColor;
            }
            else if (animation.ID == (int)PredefinedAnimationID.PredefinedOff)
            {
                AnimationMode = BacklitMode.Off;
                AnimSingleColorCode = BacklitColor.Single;
                BacklitColors[0] = 0x00000000;
            }
            else
            {
                // An unrecognised ID returns before any command is sent, and nothing is logged.
                return;
            }

            var globalBrightnessLevel = ((LightingManager)_deviceManager.LightingManager).GlobalBrightnessLevel;
            int adjustedBrightness = 0;
            if (globalBrightnessLevel == (int)GlobalBrightnessLevel.Full)
            {
                // Full passes the predefined brightness through as is, and the dim case uses the
                // same 35 percent formula as custom animations.
                adjustedBrightness = animation.Brightness;
            }
            else if (globalBrightnessLevel == (int)GlobalBrightnessLevel.Off)
            {
                adjustedBrightness = 0;
            }
            else
            {
                adjustedBrightness = GODIM_BRIGHTNESS_PERCENTAGE * animation.Brightness / 100;
            }
            
            // Uses the same low-byte profile truncation and log-only failure handling as custom
            // animations.
            if (SetAnimation(_deviceManager, adjustedBrightness, BacklitColors,
                AnimSingleColorCode, AnimationMode, Tempo, Duration,
                animationWithCustomInfo.isSave, (ProfileNo)(byte)animationWithCustomInfo.profileId) != true)
            {
                logger?.WriteError("Headset command SetAnimation Failed!!!!");
            }
        }
        /// <summary>
        /// Never drops an entry, so every goDark request is kept.
        /// </summary>
        private bool setDeviceLightsDuplicateEntryFinderCallBack(bool goDark, bool[] goDarkCompareArray, IEnumerable<object> allValues)
        {
            return false;
        }

        private void setDeviceLightsEntryProcessorCallBack(bool goDark)
        {
        }
    }
}
