/*
 * Turns lighting requests into mouse backlight commands sent through MouseDevice.SetAnimation.
 * Public calls do not reach the device directly: each passes its argument to a delegate from the
 * device manager's SynchronizedQueue, which was registered with a duplicate finder and a processor
 * for that type. A finder that returns true marks the new entry as a duplicate, which the warnings
 * log as discarded. The processors map effect or predefined ID, tempo and colors to backlight
 * arguments, and scale brightness by the lighting manager's GlobalBrightnessLevel.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using NorlaLia.Core.Common;
using NorlaLia.Core.Lighting;
using SOLRATRA.FX.Core.Constant;
using SOLRATRA.FX.Core.Lighting;
using LoggerUtility;
using LoggerUtility.Factories;

namespace NorlaLia.Core.Device
{
    class LightingDevice
    {
        /// <summary>
        /// Static and shared by every instance; each call uses ?. so a null logger only skips
        /// logging.
        /// </summary>
        protected static readonly ILogger logger = LoggerFactory.LoggerInstance;

        private DeviceManager _deviceManager;
        /// <summary>
        /// Each queuer enqueues one value of its type; the queue later runs the finder and
        /// processor that the constructor registered for that type.
        /// </summary>
        private Action<AnimationWithCustomInfo> _playAnimationQueuer;
        private Action<PredefinedAnimationWithCustomInfo> _predifinedAnimationQueuer; 
        private Action<bool> _setDeviceLightsQueuer;

        /// <summary>
        /// Used when the global level is neither -1 nor 0: an action brightness of 80 becomes 35 *
        /// 80 / 100 = 28.
        /// </summary>
        private const int GODIM_BRIGHTNESS_PERCENTAGE = 35;

        /// <summary>
        /// The IDs of the predefined animations this mouse plays, as its metadata gives them.
        /// </summary>
        private enum PredefinedEffectID
        {
            Breathing = 7,
            Spectrum = 8,
            Static = 19,
            ColorWave = 20,
            StaticDefault = 21,
            Off = 22,
        }
         
        /// <summary>
        /// The delegates returned here are the only path from the public methods to the processor
        /// callbacks below.
        /// </summary>
        public LightingDevice(DeviceManager deviceManager)
        {
            _deviceManager = deviceManager;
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
            // Requests without a first sequence that has at least one action are not queued but
            // still return Success. The processor depends on this check when it indexes
            // Sequence[0].Actions[0].
            if(
                animationWithCustomInfo != null &&
                animationWithCustomInfo.animation?.Sequence?.Count > 0 &&
                animationWithCustomInfo.animation?.Sequence[0]?.Actions?.Count > 0)
            {
                _playAnimationQueuer(animationWithCustomInfo);
            }
            return Result.Success;
        }

        /// <summary>
        /// With pending entries of the same type, the new one is a duplicate only if every one has
        /// the same isSave, so a save request next to a non-save one is kept. With none, it is a
        /// duplicate if any value in allValues is a PredefinedAnimationWithCustomInfo.
        /// </summary>
        private bool playAnimationDuplicateEntryFinderCallBack(AnimationWithCustomInfo animationWithCustomInfo, AnimationWithCustomInfo[] animationsToCompareArray, IEnumerable<object> allValues)
        {
            bool foundDuplicate = false;
            if(animationsToCompareArray.Length > 0)
            {
                foundDuplicate = true;
                foreach(AnimationWithCustomInfo animationWithCustomInfoToCmp in animationsToCompareArray)
                {
                    if(animationWithCustomInfoToCmp.isSave != animationWithCustomInfo.isSave)
                    {
                        foundDuplicate = false;
                        break;
                    }
                }
            }
            else
            {
                if (allValues.Any(a => a.GetType() == typeof(PredefinedAnimationWithCustomInfo)))
                {
                    foundDuplicate = true;
                    logger?.WriteWarning("[Duplicate] Discarding PlayAnimation (AW PERIPHERAL DEVICE : " + _deviceManager.Model + "):" + Environment.NewLine + string.Format("{0}", animationWithCustomInfo.animation), null, null);
                }
            }
            return foundDuplicate;
        }

        private void playAnimationEntryProcessorCallBack(AnimationWithCustomInfo animationWithCustomInfo)
        {
            Animation animation = animationWithCustomInfo.animation;
            // Only the first action of the first sequence is used; any later actions or sequences
            // are not sent.
            Sequence animationStage = animationWithCustomInfo.animation.Sequence[0];
            LightingAction action = animationWithCustomInfo.animation.Sequence[0].Actions[0];

            logger?.WriteLine("Processing PlayAnimation (AW PERIPHERAL DEVICE : " + _deviceManager.Model + "):" + Environment.NewLine + string.Format("{0}", animation));

            // Seven slots are sent to the device; this path fills at most the first two and leaves
            // the rest 0.
            uint[] colors = new uint[7];

            MouseDevice.BacklitTempo speed = MouseDevice.BacklitTempo.Medium;
            // Tempo 0 maps to Low, 1 to Medium and 2 to High; any other value falls back to
            // Medium.
            switch (action.Tempo)
            {
                case 0:
                    speed = MouseDevice.BacklitTempo.Low;
                    break;
                case 1:
                    speed = MouseDevice.BacklitTempo.Medium;
                    break;
                case 2:
                    speed = MouseDevice.BacklitTempo.High;
                    break;
                default:
                    speed = MouseDevice.BacklitTempo.Medium;
                    break;
            }

            MouseDevice.BacklitDuration duration = MouseDevice.BacklitDuration.Unlimited;

            MouseDevice.BacklitMode mode;
            MouseDevice.BacklitColor type;

            // Any effect other than Morph or Color is sent as Pulse. If Color is null or too
            // short, colors[0] and colors[1] stay 0.
            switch (action.Effect)
            {
                case Effect.Morph:
                    {
                        mode = MouseDevice.BacklitMode.Morphing;
                        type = MouseDevice.BacklitColor.TwoColor;
                        if (action.Color?.Length >= 2)
                        {
                            colors[0] = action.Color[0];
                            colors[1] = action.Color[1];
                            colors[2] = 0;
                        }
                        break;
                    }
                case Effect.Color:
                    {
                        mode = MouseDevice.BacklitMode.Color;
                        type = MouseDevice.BacklitColor.Single;
                        if (action.Color?.Length >= 1)
                        {
                            colors[0] = action.Color[0];
                        }
                        break;
                    }
                default:
                    {
                        mode = MouseDevice.BacklitMode.Pulse;
                        type = MouseDevice.BacklitColor.Single;
                        if (action.Color?.Length >= 1)
                        {
                            colors[0] = action.Color[0];
                            colors[1] = 0;
                            colors[2] = 0;
                        }
                        break;
                    }
            }

            int globalBrightness = ((LightingManager)_deviceManager.LightingManager).GlobalBrightnessLevel;
            int brightness = 0;
            // -1 passes the action brightness through unchanged (100 * b / 100 is b), 0 forces it
            // to 0, and any other level scales it to 35%, so 60 becomes 2100 / 100 = 21.
            if (globalBrightness == -1)
            {
                brightness = 100 * action.Brightness / 100;
            }
            else if (globalBrightness == 0)
            {
                brightness = 0;
            }
            else
            {
                brightness = GODIM_BRIGHTNESS_PERCENTAGE * action.Brightness / 100;
            }
            // profileId is cut to a byte before the enum cast, so 257 is sent as 1.
            MouseDevice.SetAnimation(_deviceManager, brightness, colors, type, mode, speed, duration, animationWithCustomInfo.isSave, (MouseDevice.ProfileNo)(byte)animationWithCustomInfo.profileId);
        }
        /// <summary>
        /// The request is queued without any check and always returns Success.
        /// </summary>
        public Result PlayCustomizedPredifinedAnimation(PredefinedAnimationWithCustomInfo predefinedAnimationWihtCustomInfo)
        {
            _predifinedAnimationQueuer(predefinedAnimationWihtCustomInfo);
            return Result.Success;
        }

        /// <summary>
        /// Mirrors the PlayAnimation finder with the types swapped: a pending
        /// AnimationWithCustomInfo makes this request the duplicate.
        /// </summary>
        private bool predifinedAnimationDuplicateEntryFinderCallBack(PredefinedAnimationWithCustomInfo animationWithCustomInfo, PredefinedAnimationWithCustomInfo[] animationsToCompareArray, IEnumerable<object> allValues)
        {
            bool foundDuplicate = false;
            if (animationsToCompareArray.Length > 0)
            {
                foundDuplicate = true;
                foreach (PredefinedAnimationWithCustomInfo animationWithCustomInfoToCmp in animationsToCompareArray)
                {
                    if (animationWithCustomInfoToCmp.isSave != animationWithCustomInfo.isSave)
                    {
                        foundDuplicate = false;
                        break;
                    }
                }
            }
            else
            {
                if (allValues.Any(a => a.GetType() == typeof(AnimationWithCustomInfo)))
                {
                    foundDuplicate = true;
                    logger?.WriteWarning("[Duplicate] Discarding PlayCustomizedPredifinedAnimation (AW PERIPHERAL DEVICE : " + _deviceManager.Model + "):" + Environment.NewLine + string.Format("{0}", animationWithCustomInfo.animation), null, null);
                }
            }
            return foundDuplicate;
        }

        private void predifinedAnimationEntryProcessorCallBack(PredefinedAnimationWithCustomInfo animationWithCustomInfo)
        {
            PredefinedAnimation predefinedAnimation = animationWithCustomInfo.animation;

            logger?.WriteLine("Processing PlayCustomizedPredifinedAnimation (AW PERIPHERAL DEVICE : " + _deviceManager.Model + "): " + Environment.NewLine + string.Format("{0}", predefinedAnimation));

            uint[] colors = new uint[7];

            MouseDevice.BacklitDuration duration;

            MouseDevice.BacklitMode mode;
            MouseDevice.BacklitColor type;

            MouseDevice.BacklitTempo speed = MouseDevice.BacklitTempo.Medium;
            uint staticColorValue = 0xff00f0f0;

            // Unlike the PlayAnimation path, Tempo is cast straight to the enum through a byte
            // with no range mapping, so its numeric value must match the BacklitTempo values.
            speed = (MouseDevice.BacklitTempo)(byte)predefinedAnimation.Tempo;
            duration = MouseDevice.BacklitDuration.Unlimited;

            // ColorWave and Spectrum send rainbow type with all seven slots 0, Breathing sends the
            // first given color, and Off sends color 0.
            if (predefinedAnimation.ID == (int)PredefinedEffectID.ColorWave)
            {
                mode = MouseDevice.BacklitMode.ColorWave;
                type = MouseDevice.BacklitColor.Rainbow;

                colors[0] = 0;
                colors[1] = 0;
                colors[2] = 0;
                colors[3] = 0;
                colors[4] = 0;
                colors[5] = 0;
                colors[6] = 0;
            }
            else if (predefinedAnimation.ID == (int)PredefinedEffectID.Breathing)
            {
                mode = MouseDevice.BacklitMode.Breathing;
                type = MouseDevice.BacklitColor.Single;

                // With Colors null or empty, Breathing is still sent, with color 0.
                if (predefinedAnimation.Colors?.Length >= 1)
                {
                    colors[0] = predefinedAnimation.Colors[0];
                    colors[1] = 0;
                    colors[2] = 0;
                }
            }
            else if (predefinedAnimation.ID == (int)PredefinedEffectID.Spectrum)
            {
                mode = MouseDevice.BacklitMode.Spectrum;
                type = MouseDevice.BacklitColor.Rainbow;

                colors[0] = 0;
                colors[1] = 0;
                colors[2] = 0;
                colors[3] = 0;
                colors[4] = 0;
                colors[5] = 0;
                colors[6] = 0;
            }
            else if (predefinedAnimation.ID == (int)PredefinedEffectID.Static)
            {
                mode = MouseDevice.BacklitMode.Color;
                type = MouseDevice.BacklitColor.Single;
                // Static and StaticDefault always send staticColorValue and ignore the animation's
                // own Colors.
                colors[0] = staticColorValue;
            }
            else if (predefinedAnimation.ID == (int)PredefinedEffectID.StaticDefault)
            {
                mode = MouseDevice.BacklitMode.StaticDefaultBlue;
                type = MouseDevice.BacklitColor.Single;
                colors[0] = staticColorValue;
            }
            else if (predefinedAnimation.ID == (int)PredefinedEffectID.Off)
            {
                mode = MouseDevice.BacklitMode.Off;
                type = MouseDevice.BacklitColor.Single;
                colors[0] = 0;
            }
            else
            {
                // An ID outside PredefinedEffectID sends nothing and logs nothing beyond the
                // processing line above.
                return;
            }

            int globalBrightness = ((LightingManager)_deviceManager.LightingManager).GlobalBrightnessLevel;
            int brightness = 0;
            if (globalBrightness == -1)
            {
                // Unlike the PlayAnimation path this value is passed unscaled, so the animation's
                // own Brightness must already be in the device's range.
                brightness = predefinedAnimation.Brightness;
            }
            else if (globalBrightness == 0)
            {
                brightness = 0;
            }
            else
            {
                brightness = GODIM_BRIGHTNESS_PERCENTAGE * predefinedAnimation.Brightness / 100;
            }
            MouseDevice.SetAnimation(_deviceManager, brightness, colors, type, mode, speed, duration, animationWithCustomInfo.isSave, (MouseDevice.ProfileNo)(byte)animationWithCustomInfo.profileId);
        }

        public void SetColorsForMacroModes(uint[] newColors, int profileId)
        {
        }

        public void SetDeviceLights(bool goDark)
        {
            _setDeviceLightsQueuer(goDark);
        }

        /// <summary>
        /// Never reports a duplicate, so every SetDeviceLights request is handed to the processor.
        /// </summary>
        private bool setDeviceLightsDuplicateEntryFinderCallBack(bool goDark, bool[] goDarkCompareArray, IEnumerable<object> allValues)
        {
            return false;
        }

        private void setDeviceLightsEntryProcessorCallBack(bool goDark)
        {
        }

        public void SetGlobalBrightness(int brightness)
        {
        }
    }
}
