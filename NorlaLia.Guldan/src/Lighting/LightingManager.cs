/*
 * Builds the host-facing lighting model of a device from its DeviceMetadata and sends play,
 * default and brightness requests to the DeviceManager's LightingDevice. Every getter first
 * selects one of three lighting metadata sets by CurrentConfiguration, then copies the metadata
 * into public types. Any exception during that copy turns into Failure with a null out value. Play
 * calls remember the last custom or predefined animation, even while disconnected.
 * SetGlobalBrightnessLevel replays that animation when the device lacks direct brightness control,
 * so brightness changes depend on an animation having been played first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorlaLia.Core.Common;
using NorlaLia_Metadata.Classes;
using SOLRATRA.FX.Core.Constant;
using SOLRATRA.FX.Core.Lighting;

namespace NorlaLia.Core.Lighting
{
    /// <summary>
    /// Exposes the device's lighting zones, LEDs, capabilities and built-in animations from
    /// device metadata, and forwards play, save and brightness requests to the lighting device.
    /// </summary>
    class LightingManager : ILightingManager
    {
        /// <summary>
        /// Starts at -1. SetGlobalBrightnessLevel stores -1 when 100 is requested and the given
        /// value otherwise; GlobalBrightnessLevel exposes it.
        /// </summary>
        private int _globalBrightnessLevel = -1;

        private DeviceManager _deviceManager;
        /// <summary>
        /// At most one of these two holds a value after a play or set-default call, because each
        /// call clears the other one.
        /// </summary>
        private Animation _lastAnimation;
        private PredefinedAnimation _lastPredefinedAnimation;
        /// <summary>
        /// The custom or predefined animation last sent to the device as its default.
        /// </summary>
        private object _lastDefaultAnimation;
        /// <summary>
        /// Holds the colors from the last SetColorsForMacroModes call, whether or not they reached
        /// the device.
        /// </summary>
        private uint[] _lastNewColors;

        internal LightingManager(DeviceManager deviceManager)
        {
            _deviceManager = deviceManager;
        }

        internal int GlobalBrightnessLevel
        {
            get { return _globalBrightnessLevel; }
        }

        /// <summary>
        /// Builds one Group per GroupInfo in the selected metadata set. Each group is filled with
        /// the Led objects that GetLeds produces for the same set, matched by ID.
        /// </summary>
        public Result GetGroups(out IList<Group> groups)
        {
            groups = null;
            NorlaLia_Metadata.Classes.DeviceMetadata metaData = _deviceManager.MetaData;
            if (metaData == null)
            {
                return Result.Failure;
            }

            LigthingInfo ligthingInfo = metaData?.LigthingInfo;

            // Only values 1, 2 and 3 pick a set; any other CurrentConfiguration, such as 4, keeps
            // the first set, LigthingInfo.
            if (_deviceManager.CurrentConfiguration == 1)
            {
                ligthingInfo = metaData?.LigthingInfo;
            }
            else if (_deviceManager.CurrentConfiguration == 2)
            {
                ligthingInfo = metaData?.LigthingInfo2;
            }
            else if (_deviceManager.CurrentConfiguration == 3)
            {
                ligthingInfo = metaData?.LigthingInfo3;
            }

            try
            {
                IList<Led> leds;
                // GetLeds makes the same configuration selection, so the LEDs match these groups.
                Result result = GetLeds(out leds);
                // Passes on the result of GetLeds, so a missing LED list fails the group call too.
                if (result != Result.Success || leds == null)
                {
                    return result;
                }

                GroupInfo[] groupsInfo = ligthingInfo?.Groups;
                if (groupsInfo == null)
                {
                    return Result.Failure;
                }

                groups = new List<Group>();
                foreach (GroupInfo groupInfo in groupsInfo)
                {
                    // The join keeps the order of the device LED list, not the group's ID list.
                    // IDs with no matching LED are dropped, and a repeated ID yields a repeated
                    // LED. With LEDs 1, 2, 3 and group IDs [3, 1, 9], the group holds LED 1, then
                    // LED 3.
                    List<Led> ledsByGroup = leds.Join(groupInfo.LEDs,
                                                      led => led.ID,
                                                      ledInGroup => ledInGroup,
                                                      (led, ledInGroup) => led).ToList();

                    groups.Add(new Group(groupInfo.ID, groupInfo.Description, ledsByGroup));
                }
            }
            catch (Exception)
            {
                // A failure partway through, such as a group with a null LED array, discards the
                // groups already built, so callers get null rather than a partial list.
                groups = null;
                return Result.Failure;
            }

            return Result.Success;
        }

        /// <summary>
        /// Creates one Led per LedInfo, in metadata order. Each Led gets capabilities made from its
        /// three flags: can be turned off, attached to macro mode, and power status LED.
        /// </summary>
        public Result GetLeds(out IList<Led> leds)
        {
            leds = null;
            NorlaLia_Metadata.Classes.DeviceMetadata metaData = _deviceManager.MetaData;
            if (metaData == null)
            {
                return Result.Failure;
            }

            LigthingInfo ligthingInfo = metaData?.LigthingInfo;

            if (_deviceManager.CurrentConfiguration == 1)
            {
                ligthingInfo = metaData?.LigthingInfo;
            }
            else if (_deviceManager.CurrentConfiguration == 2)
            {
                ligthingInfo = metaData?.LigthingInfo2;
            }
            else if (_deviceManager.CurrentConfiguration == 3)
            {
                ligthingInfo = metaData?.LigthingInfo3;
            }

            try
            {
                LedInfo[] ledsInfo = ligthingInfo?.Leds;
                if (ledsInfo == null)
                {
                    return Result.Failure;
                }

                leds = new List<Led>();
                foreach (LedInfo ledInfo in ledsInfo)
                {
                    leds.Add
                        (new Led
                            (ledInfo.ID, ledInfo.Description, ledInfo.PseudoDeviceIndex, new LedCapabilities
                                (ledInfo.CanBeTurnedOff,
                                 ledInfo.IsMacroModeAttached,
                                 ledInfo.IsPowerStatusLED)));
                }
            }
            catch (Exception)
            {
                leds = null;
                return Result.Failure;
            }

            return Result.Success;
        }

        /// <summary>
        /// Converts the selected set's capability record into LightingCapabilities. It fails when
        /// the record is missing, or when any part it reads throws.
        /// </summary>
        public Result GetLightingCapabilites(out LightingCapabilities lightingCapabilites)
        {
            lightingCapabilites = null;
            NorlaLia_Metadata.Classes.DeviceMetadata metaData = _deviceManager.MetaData;
            if (metaData == null)
            {
                return Result.Failure;
            }

            LigthingInfo ligthingInfo = metaData?.LigthingInfo;

            if (_deviceManager.CurrentConfiguration == 1)
            {
                ligthingInfo = metaData?.LigthingInfo;
            }
            else if (_deviceManager.CurrentConfiguration == 2)
            {
                ligthingInfo = metaData?.LigthingInfo2;
            }
            else if (_deviceManager.CurrentConfiguration == 3)
            {
                ligthingInfo = metaData?.LigthingInfo3;
            }

            try
            {
                LightingCapabilitiesInfo lightingCapabilitesInfo = ligthingInfo?.LightingCapabilities;
                if (lightingCapabilitesInfo == null)
                {
                    return Result.Failure;
                }

                List<KeyValuePair<string, int>> tempoList = new List<KeyValuePair<string, int>>();
                // Tempo and Duration are copied pair by pair into new lists; a null dictionary
                // throws here and yields Failure.
                foreach (KeyValuePair<string, int> kvp in lightingCapabilitesInfo.Tempo)
                {
                    tempoList.Add(new KeyValuePair<string, int>(kvp.Key, kvp.Value));
                }

                SOLRATRA.FX.Core.Common.TextValueList tempo = new SOLRATRA.FX.Core.Common.TextValueList(tempoList);

                List<KeyValuePair<string, int>> durationList = new List<KeyValuePair<string, int>>();
                foreach (KeyValuePair<string, int> kvp in lightingCapabilitesInfo.Duration)
                {
                    durationList.Add(new KeyValuePair<string, int>(kvp.Key, kvp.Value));
                }

                SOLRATRA.FX.Core.Common.TextValueList duration = new SOLRATRA.FX.Core.Common.TextValueList(durationList);

                // Brightness and Angle must both be present in the metadata; a null range throws,
                // and the catch turns that into Failure.
                SOLRATRA.FX.Core.Common.MinMaxValues brightness = new SOLRATRA.FX.Core.Common.MinMaxValues
                    (lightingCapabilitesInfo.Brightness.Min,
                     lightingCapabilitesInfo.Brightness.Max,
                     lightingCapabilitesInfo.Brightness.Step);

                SOLRATRA.FX.Core.Common.MinMaxValues angle = new SOLRATRA.FX.Core.Common.MinMaxValues
                    (lightingCapabilitesInfo.Angle.Min,
                     lightingCapabilitesInfo.Angle.Max,
                     lightingCapabilitesInfo.Angle.Step);

                // The numeric metadata values are cast straight to the enums, with no range check.
                // An undefined number passes through as that raw enum value.
                lightingCapabilites = new LightingCapabilities
                    ((Effect) lightingCapabilitesInfo.SupportedEffects,
                     tempo,
                     duration,
                     (BrightnessControlLevel) lightingCapabilitesInfo.BrightnessControlLevel,
                     brightness,
                     (Direction) lightingCapabilitesInfo.Directions,
                     angle,
                     lightingCapabilitesInfo.OnKeyPressSupported,
                     lightingCapabilitesInfo.CanChangeBootupAnimation,
                     (CustomAnimationSupportLevel) lightingCapabilitesInfo.CustomAnimationsSupport);
            }
            catch (Exception)
            {
                lightingCapabilites = null;
                return Result.Failure;
            }

            return Result.Success;
        }

        /// <summary>
        /// Builds each PredefinedAnimation from its AnimationInfo: capabilities, sequences of
        /// actions, direction, angle, tempo, duration, brightness and colors. One malformed entry
        /// fails the whole list.
        /// </summary>
        public Result GetPredefinedAnimations(out IList<PredefinedAnimation> animations)
        {
            animations = null;
            NorlaLia_Metadata.Classes.DeviceMetadata metaData = _deviceManager.MetaData;
            if (metaData == null)
            {
                return Result.Failure;
            }

            LigthingInfo ligthingInfo = metaData?.LigthingInfo;

            if (_deviceManager.CurrentConfiguration == 1)
            {
                ligthingInfo = metaData?.LigthingInfo;
            }
            else if (_deviceManager.CurrentConfiguration == 2)
            {
                ligthingInfo = metaData?.LigthingInfo2;
            }
            else if (_deviceManager.CurrentConfiguration == 3)
            {
                ligthingInfo = metaData?.LigthingInfo3;
            }

            try
            {
                AnimationInfo[] animationsInfo = ligthingInfo?.Animations;
                if (animationsInfo == null)
                {
                    return Result.Failure;
                }

                animations = new List<PredefinedAnimation>();
                foreach (AnimationInfo animationInfo in animationsInfo)
                {
                    AnimationCapabilitiesInfo capabilities = animationInfo.Capabilities;
                    AnimationCapabilities animationCapabilities = new AnimationCapabilities
                        ((SupportLevel) capabilities.SupportLevel,
                         (WorkingMode) capabilities.WorkingMode,
                         capabilities.SupportsBrightnessCtrl,
                         capabilities.SupportsTempoCtrl,
                         capabilities.SupportsDurationCtrl,
                         capabilities.NumberOfColorSupported,
                         (Direction) capabilities.SupportedDirections,
                         capabilities.SupportsAngleCtrl, null);

                    List<Sequence> sequences = new List<Sequence>();
                    // An animation without sequences gets an empty list. A sequence whose Actions
                    // is null throws, and the whole call returns Failure.
                    if (animationInfo.Sequences != null)
                    {
                        foreach (SequenceInfo sequenceInfo in animationInfo.Sequences)
                        {
                            List<LightingAction> lightingActions = new List<LightingAction>();
                            foreach (ActionInfo actionInfo in sequenceInfo.Actions)
                            {
                                lightingActions.Add(new LightingAction
                                                        {
                                                            Effect = (Effect) actionInfo.Effect,
                                                            Duration = actionInfo.Duration,
                                                            Tempo = actionInfo.Tempo,
                                                            Color = actionInfo.Colors
                                                        });
                            }

                            Sequence sequence = new Sequence
                                                    {
                                                        PlayOnEvent = (PlayOnEvent) sequenceInfo.PlayOnEvent,
                                                        IsLooped = sequenceInfo.IsLooped,
                                                        LEDs = new List<int>(sequenceInfo.LEDs),
                                                        Actions = lightingActions
                                                    };
                            sequences.Add(sequence);
                        }
                    }

                    PredefinedAnimation predefinedAnimation = new PredefinedAnimation
                        (animationInfo.ID,
                         animationInfo.Description,
                         animationCapabilities,
                         (Direction) animationInfo.Direction,
                         animationInfo.Angle,
                         sequences)
                                                                  {
                                                                      Tempo = animationInfo.Tempo,
                                                                      Duration = animationInfo.Duration,
                                                                      Brightness = animationInfo.Brightness,
                                                                      Colors = animationInfo.Colors
                                                                  };
                    animations.Add(predefinedAnimation);
                }
            }
            catch (Exception)
            {
                animations = null;
                return Result.Failure;
            }

            return Result.Success;
        }

        /// <summary>
        /// The animation is recorded before the connection check, so a later brightness change can
        /// replay it. It is sent with profile 1 and isSave false; when the device is disconnected,
        /// nothing is sent and the result is Failure.
        /// </summary>
        public Result PlayAnimation(Animation animation)
        {
            _lastAnimation = animation;
            _lastPredefinedAnimation = null;
            if (_deviceManager.IsConnected)
            {
                AnimationWithCustomInfo animationWithCustomInfo = new AnimationWithCustomInfo()
                                                                      {
                                                                          animation = animation,
                                                                          profileId = 1,
                                                                          isSave = false
                                                                      };
                return _deviceManager.LightingDevice.PlayAnimation(animationWithCustomInfo);
            }

            return Result.Failure;
        }

        /// <summary>
        /// Mirrors PlayAnimation for predefined animations: it records and clears the same fields,
        /// then sends with profile 1 and isSave false.
        /// </summary>
        public Result PlayCustomizedPredifinedAnimation(PredefinedAnimation animation)
        {
            _lastPredefinedAnimation = animation;
            _lastAnimation = null;

            if (_deviceManager.IsConnected)
            {
                PredefinedAnimationWithCustomInfo predefinedAnimationWithProfile = new PredefinedAnimationWithCustomInfo()
                                                                                       {
                                                                                           animation = animation,
                                                                                           profileId = 1,
                                                                                           isSave = false
                                                                                       };
                return
                    _deviceManager.LightingDevice.PlayCustomizedPredifinedAnimation(
                        predefinedAnimationWithProfile);
            }

            return Result.Failure;
        }

        public Result SaveCustomAnimation(Animation animation)
        {
            return Result.Success;
        }

        public Result SetBootupAnimation(int animationId)
        {
            return Result.Success;
        }

        /// <summary>
        /// The colors are kept even when disconnected, but they are sent only while connected,
        /// always with 1 as the second argument.
        /// </summary>
        public Result SetColorsForMacroModes(uint[] newColors)
        {
            _lastNewColors = newColors;
            if (_deviceManager.IsConnected)
            {
                _deviceManager.LightingDevice.SetColorsForMacroModes(newColors, 1);
                return Result.Success;
            }
            return Result.Failure;
        }

        /// <summary>
        /// Returns early when the same instance is already the last default sent to the device,
        /// skipping a repeated save. Reference equality is used, so an equal but separate object
        /// is sent again.
        /// </summary>
        public Result SetDefaultCustomAnimation(Animation animation)
        {
            if (_lastDefaultAnimation == animation)
            {
                return Result.Success;
            }

            _lastAnimation = animation;
            _lastPredefinedAnimation = null;
            if (_deviceManager.IsConnected)
            {
                // The default is recorded only after the connection check passes. A call made
                // while disconnected therefore does not block the same call later. Custom and
                // predefined defaults share this field, so switching between them always sends.
                _lastDefaultAnimation = animation;
                AnimationWithCustomInfo animationWithCustomInfo = new AnimationWithCustomInfo()
                {
                    animation = animation,
                    profileId = 1,
                    isSave = true
                };
                return _deviceManager.LightingDevice.PlayAnimation(animationWithCustomInfo);
            }

            return Result.Failure;
        }

        public Result SetDefaultPredefinedAnimation(PredefinedAnimation animation)
        {
            // Same reference test as the custom variant; the default is again recorded only when
            // connected, and sent with isSave true.
            if (_lastDefaultAnimation == animation)
            {
                return Result.Success;
            }
            _lastPredefinedAnimation = animation;
            _lastAnimation = null;

            if (_deviceManager.IsConnected)
            {
                _lastDefaultAnimation = animation;
                PredefinedAnimationWithCustomInfo predefinedAnimationWithProfile = new PredefinedAnimationWithCustomInfo()
                {
                    animation = animation,
                    profileId = 1,
                    isSave = true
                };
                return
                    _deviceManager.LightingDevice.PlayCustomizedPredifinedAnimation(
                        predefinedAnimationWithProfile);
            }

            return Result.Failure;
        }

        public Result StartAnimation(int animationId)
        {
            return Result.Success;
        }

        public Result StopAnimation()
        {
            return Result.Success;
        }

        /// <summary>
        /// Devices that support global brightness get the raw value directly. Other devices have
        /// the last animation replayed, then have their lights switched by the stored level. Unless
        /// the level is 0, the method returns Success even when the device is disconnected.
        /// </summary>
        public Result SetGlobalBrightnessLevel(int brightness, bool includePowerStatus = false)
        {
            // A request of 100 is stored as -1, the same value as the initial state; other values,
            // including 0, are stored unchanged.
            if (brightness == 100)
            {
                _globalBrightnessLevel = -1;
            }
            else
            {
                _globalBrightnessLevel = brightness;
            }

            if (DeviceSupportsGlobalBrightness())
            {
                if (_deviceManager.IsConnected)
                {
                    // This path sends the requested number itself, so 100 goes out as 100, not -1,
                    // and nothing is replayed.
                    _deviceManager.LightingDevice.SetGlobalBrightness(brightness);
                }
            }
            else
            {
                // The custom animation takes priority; the predefined one is replayed only when no
                // custom animation was recorded. Neither replay changes the result of this method.
                if (_lastAnimation != null)
                {
                    PlayAnimation(_lastAnimation);
                }
                else if (_lastPredefinedAnimation != null)
                {
                    PlayCustomizedPredifinedAnimation(_lastPredefinedAnimation);
                }

                // Trace: a request of 100 stores -1, so SetDeviceLights(false) runs. A request of
                // 0 stores 0, so SetDeviceLights(true) runs, or Failure is returned when
                // disconnected.
                if (_globalBrightnessLevel != 0)
                {
                    if (_deviceManager.IsConnected)
                    {
                        _deviceManager.LightingDevice.SetDeviceLights(false);
                    }
                }
                else
                {
                    if (_deviceManager.IsConnected)
                    {
                        _deviceManager.LightingDevice.SetDeviceLights(true);
                    }
                    else
                    {
                        return Result.Failure;
                    }
                }
            }

            return Result.Success;
        }

        /// <summary>
        /// True only for a Peripheral whose PVid equals 0x04F2 and whose PPid is one of 0x1830,
        /// 0x1831 or 0x1968; any other device is false.
        /// </summary>
        internal bool DeviceSupportsGlobalBrightness()
        {
            var isSupported = false;
            if (_deviceManager.DeviceType == DeviceType.Peripheral && _deviceManager.PVid == 0x04F2)
            {
                if (_deviceManager.PPid == 0x1830 ||
                    _deviceManager.PPid == 0x1831 ||
                    _deviceManager.PPid == 0x1968)
                {
                    isSupported = true;
                }
            }
            return isSupported;
        }
    }
}
