/*
 * Turns lighting requests into mouse backlight commands by pushing them onto the device manager's
 * synchronized queue and translating each entry handed to a processor into a MouseDevice call. The
 * constructor registers a duplicate-finder and processor pair for each request kind and keeps the
 * enqueue delegates that RegisterCallBack returns. The public methods only call those delegates
 * and return at once. The processors later map tempo, effect or preset ID and colours to backlight
 * settings, scaling colours by the LightingManager's global brightness level before sending. Each
 * animation duplicate finder also inspects allValues for entries of the other animation kind.
 */
using NorlaLia.Core.Common;
using NorlaLia.Core.Lighting;
using SOLRATRA.FX.Core.Constant;
using SOLRATRA.FX.Core.Lighting;
using System;
using System.Linq;

namespace NorlaLia.Core.Device
{
    internal class LightingDevice
    {
        /// <summary>
        /// Supplies the synchronized queue, the LightingManager read for global brightness, and the
        /// target passed to every MouseDevice call below.
        /// </summary>
        private DeviceManager _deviceManager;

        /// <summary>
        /// Enqueue delegates returned by RegisterCallBack; calling one hands the value to the queue
        /// instead of touching the device directly.
        /// </summary>
        private Action<AnimationWithCustomInfo> _playAnimationQueuer;
        private Action<PredefinedAnimationWithCustomInfo> _predifinedAnimationQueuer;

        private Action<bool> _setDeviceLightsQueuer;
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
            // Only animations whose first sequence step holds at least one action are queued,
            // because the processor reads Sequence[0].Actions[0] without checks; anything else is
            // dropped silently and still reports Success.
            if ((animationWithCustomInfo?.animation?.Sequence?.Count ?? 0) > 0 && animationWithCustomInfo != null && (animationWithCustomInfo?.animation?.Sequence[0]?.Actions?.Count ?? 0) > 0)
            {
                _playAnimationQueuer(animationWithCustomInfo);
            }

            return Result.Success;
        }

        public Result PlayCustomizedPredifinedAnimation(PredefinedAnimationWithCustomInfo predefinedAnimationWihtCustomInfo)
        {
            _predifinedAnimationQueuer(predefinedAnimationWihtCustomInfo);
            return Result.Success;
        }

        public void SetColorsForMacroModes(uint[] newColors, int profileId)
        {

        }

        public void SetDeviceLights(bool goDark)
        {
            _setDeviceLightsQueuer(goDark);
        }

        #region SetDeviceLights

        private bool setDeviceLightsDuplicateEntryFinderCallBack(bool goDark, bool[] goDarkCompareArray, System.Collections.Generic.IEnumerable<object> allValues)
        {
            return false;
        }

        private void setDeviceLightsEntryProcessorCallBack(bool goDark)
        {
        }
        #endregion

        #region PlayAnimation

        /// <summary>
        /// Decides whether a new custom animation is a duplicate. With same-type entries to
        /// compare, it is one only when every entry has the same isSave flag: new isSave true
        /// against {true, true} gives true, but against {true, false} gives false. With no
        /// same-type entries, it is a duplicate when any value in allValues is a
        /// PredefinedAnimationWithCustomInfo, so a preset entry counts against a custom animation.
        /// </summary>
        private bool playAnimationDuplicateEntryFinderCallBack(AnimationWithCustomInfo animation, AnimationWithCustomInfo[] animationsToCompareArray, System.Collections.Generic.IEnumerable<object> allValues)
        {
            bool duplicated = false;
            if (animationsToCompareArray.Length > 0)
            {
                duplicated = true;
                foreach (AnimationWithCustomInfo animationToCompare in animationsToCompareArray)
                {
                    if (animationToCompare.isSave != animation.isSave)
                    {
                        duplicated = false;
                        break;
                    }
                }
            }
            else if (allValues.Any(a => a.GetType() == typeof(PredefinedAnimationWithCustomInfo)))
            {
                duplicated = true;
            }

            return duplicated;
        }

        /// <summary>
        /// Converts only the first action of the first sequence step; later actions and steps are
        /// ignored. The seven-slot colour array starts at zero, so slots not filled below stay 0
        /// and are still brightness-scaled and sent.
        /// </summary>
        private void playAnimationEntryProcessorCallBack(AnimationWithCustomInfo animationWithCustomInfo)
        {
            SOLRATRA.FX.Core.Lighting.LightingAction action = animationWithCustomInfo.animation.Sequence[0].Actions[0];
            uint[] colors = new uint[7];
            MouseDevice.BacklitTempo tempo = MouseDevice.BacklitTempo.Medium;
            MouseDevice.BacklitDuration customDuration = MouseDevice.BacklitDuration.Unlimited;
            MouseDevice.BacklitMode mode;
            MouseDevice.BacklitColor colorOpt;

            // Tempo values 0, 1 and 2 map to Low, Medium and High; any other value keeps the
            // Medium default set above.
            if (action.Tempo == 0)
            {
                tempo = MouseDevice.BacklitTempo.Low;
            }
            else if (action.Tempo == 1)
            {
                tempo = MouseDevice.BacklitTempo.Medium;
            }
            else if (action.Tempo == 2)
            {
                tempo = MouseDevice.BacklitTempo.High;
            }

            // Color gives one static colour, Morph two morphing colours, and every other effect
            // falls through to single-colour pulsing. A colour list shorter than the branch needs
            // copies nothing: Morph with one colour leaves both slots 0.
            if (action.Effect == Effect.Color)
            {
                mode = MouseDevice.BacklitMode.Color;
                colorOpt = MouseDevice.BacklitColor.Single;
                if (action.Color?.Length >= 1)
                {
                    colors[0] = action.Color[0];
                }
            }
            else if (action.Effect == Effect.Morph)
            {
                mode = MouseDevice.BacklitMode.Morphing;
                colorOpt = MouseDevice.BacklitColor.TwoColor;
                if (action.Color?.Length >= 2)
                {
                    colors[0] = action.Color[0];
                    colors[1] = action.Color[1];
                }
            }
            else
            {
                mode = MouseDevice.BacklitMode.Pulsing;
                colorOpt = MouseDevice.BacklitColor.Single;
                if (action.Color?.Length >= 1)
                {
                    colors[0] = action.Color[0];
                }
            }

            // The cast requires the manager's LightingManager to be the concrete LightingManager,
            // otherwise InvalidCastException is thrown. Level 0 replaces the effect with a single
            // fixed colour, -1 uses the action's own Brightness, and any other value overrides it.
            // For example, level 40 passes factor 0.4 for all seven slots.
            int brightnessLevel = ((LightingManager)_deviceManager.LightingManager).GlobalBrightnessLevel;
            if (brightnessLevel != 0)
            {
                for (int i = 0; i < colors.Length; i++)
                {
                    if (brightnessLevel == -1)
                    {
                        colors[i] = ColorSpec.AdjustBrightness(colors[i], action.Brightness / 100.0);
                    }
                    else
                    {
                        colors[i] = ColorSpec.AdjustBrightness(colors[i], brightnessLevel / 100.0);
                    }
                }
            }
            else
            {
                // At level 0 only slot 0 is overwritten, no scaling is applied, and the requested
                // effect and colours count is discarded.
                mode = MouseDevice.BacklitMode.Color;
                colorOpt = MouseDevice.BacklitColor.Single;
                colors[0] = 0xFF000000;
            }

            bool isSave = animationWithCustomInfo.isSave;

            // Non-saved static colours go through SetLEDColor with slot 0 for all three arguments.
            // Saved requests and every other mode go through SetAnimationStatic with the full
            // array. Because level 0 forces Color mode, a non-saved request at level 0 also takes
            // the SetLEDColor path.
            if (mode == MouseDevice.BacklitMode.Color && !isSave)
            {
                MouseDevice.SetLEDColor(_deviceManager, colors[0], colors[0], colors[0]);
            }
            else
            {
                MouseDevice.SetAnimationStatic(_deviceManager, colors, colorOpt, mode, tempo, customDuration);
            }
        }

        #endregion

        #region PlayCustomizePredifinedAnimation

        /// <summary>
        /// Mirrors the custom-animation finder. Same-type entries make it a duplicate only if all
        /// share the new entry's isSave flag. With none, it is a duplicate when allValues holds any
        /// value of exact type AnimationWithCustomInfo.
        /// </summary>
        private bool predifinedAnimationDuplicateEntryFinderCallBack(PredefinedAnimationWithCustomInfo animationWithCustomInfo, PredefinedAnimationWithCustomInfo[] animationsToCompareArray, System.Collections.Generic.IEnumerable<object> allValues)
        {
            bool duplicated = false;
            if (animationsToCompareArray.Length > 0)
            {
                duplicated = true;
                foreach (PredefinedAnimationWithCustomInfo animationToCompare in animationsToCompareArray)
                {
                    if (animationToCompare.isSave != animationWithCustomInfo.isSave)
                    {
                        duplicated = false;
                        break;
                    }
                }
            }
            else if (allValues.Any(a => a.GetType() == typeof(AnimationWithCustomInfo)))
            {
                duplicated = true;
            }

            return duplicated;
        }

        /// <summary>
        /// Maps a preset's ID to a backlight mode and colours with the same tempo mapping and
        /// brightness rules as the custom path. Unlike that path, it ignores isSave and always
        /// sends through SetAnimationStatic.
        /// </summary>
        private void predifinedAnimationEntryProcessorCallBack(PredefinedAnimationWithCustomInfo animationWithCustomInfo)
        {
            uint[] colors = new uint[7];
            MouseDevice.BacklitTempo tempo = MouseDevice.BacklitTempo.Medium;
            MouseDevice.BacklitDuration customDuration = MouseDevice.BacklitDuration.Unlimited;

            MouseDevice.BacklitMode mode;
            MouseDevice.BacklitColor colorOpt;


            PredefinedAnimation predefinedAnimation = animationWithCustomInfo.animation;

            if (predefinedAnimation.Tempo == 0)
            {
                tempo = MouseDevice.BacklitTempo.Low;
            }
            else if (predefinedAnimation.Tempo == 1)
            {
                tempo = MouseDevice.BacklitTempo.Medium;
            }
            else if (predefinedAnimation.Tempo == 2)
            {
                tempo = MouseDevice.BacklitTempo.High;
            }

            // IDs 7, 14 and 25 take one caller colour and 26 takes two, while 8, 19 and 27 ignore
            // the caller's colours and use fixed values.
            if (predefinedAnimation.ID == 7)
            {
                mode = MouseDevice.BacklitMode.Breathing;
                colorOpt = MouseDevice.BacklitColor.Single;
                if (predefinedAnimation.Colors?.Length >= 1)
                {
                    colors[0] = predefinedAnimation.Colors[0];
                }
            }
            else if (predefinedAnimation.ID == 8)
            {
                mode = MouseDevice.BacklitMode.Spectrum;
                colorOpt = MouseDevice.BacklitColor.Rainbow;
                // Fills all seven slots with fixed colours; ID 27 uses the same set.
                colors[0] = 0xFFFF0000;
                colors[1] = 0xFFFFA500;
                colors[2] = 0xFFFFFF00;
                colors[3] = 0xFF008000;
                colors[4] = 0xFF00C0FF;
                colors[5] = 0xFF0000FF;
                colors[6] = 0xFF800080;
            }
            else if (predefinedAnimation.ID == 14)
            {
                mode = MouseDevice.BacklitMode.FireWork;
                colorOpt = MouseDevice.BacklitColor.Single;
                if (predefinedAnimation.Colors?.Length >= 1)
                {
                    colors[0] = predefinedAnimation.Colors[0];
                }
            }
            else if (predefinedAnimation.ID == 19)
            {
                mode = MouseDevice.BacklitMode.Color;
                colorOpt = MouseDevice.BacklitColor.Single;
                colors[0] = 0xFF00F0F0;
            }
            else if (predefinedAnimation.ID == 25)
            {
                mode = MouseDevice.BacklitMode.Rotary;
                colorOpt = MouseDevice.BacklitColor.Single;
                if (predefinedAnimation.Colors?.Length >= 1)
                {
                    colors[0] = predefinedAnimation.Colors[0];
                }
            }
            else if (predefinedAnimation.ID == 26)
            {
                mode = MouseDevice.BacklitMode.Rotary;
                colorOpt = MouseDevice.BacklitColor.TwoColor;
                if (predefinedAnimation.Colors?.Length >= 2)
                {
                    colors[0] = predefinedAnimation.Colors[0];
                    colors[1] = predefinedAnimation.Colors[1];
                }
            }
            else if (predefinedAnimation.ID == 27)
            {
                mode = MouseDevice.BacklitMode.RotaryRainbow;
                colorOpt = MouseDevice.BacklitColor.Rainbow;
                colors[0] = 0xFFFF0000;
                colors[1] = 0xFFFFA500;
                colors[2] = 0xFFFFFF00;
                colors[3] = 0xFF008000;
                colors[4] = 0xFF00C0FF;
                colors[5] = 0xFF0000FF;
                colors[6] = 0xFF800080;
            }
            else
            {
                // Any other ID returns before the brightness step and before any device call, so
                // an unknown preset is queued but has no effect.
                return;
            }

            // Same rule as the custom path: 0 forces a single fixed colour in Color mode, -1 uses
            // the preset's Brightness, and other values override it.
            int brightnessLevel = ((LightingManager)_deviceManager.LightingManager).GlobalBrightnessLevel;
            if (brightnessLevel != 0)
            {
                for (int i = 0; i < colors.Length; i++)
                {
                    if (brightnessLevel == -1)
                    {
                        colors[i] = ColorSpec.AdjustBrightness(colors[i], predefinedAnimation.Brightness / 100.0);
                    }
                    else
                    {
                        colors[i] = ColorSpec.AdjustBrightness(colors[i], brightnessLevel / 100.0);
                    }
                }
            }
            else
            {
                mode = MouseDevice.BacklitMode.Color;
                colorOpt = MouseDevice.BacklitColor.Single;
                colors[0] = 0xFF000000;
            }

            MouseDevice.SetAnimationStatic(_deviceManager, colors, colorOpt, mode, tempo, customDuration);
        }
        #endregion

        public void SetGlobalBrightness(int brightness)
        {

        }


    }
}
