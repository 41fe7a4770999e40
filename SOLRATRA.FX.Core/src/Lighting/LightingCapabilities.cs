/*
 * Immutable description of what a device's lighting supports: effect flags, tempo and duration
 * label-value lists, brightness scope and range, direction flags, angle range, on-key-press
 * support, whether the boot animation can change, and the custom animation support level.
 * IsOverlappingSupported is the only settable member, sits outside the constructor, and is false
 * until assigned.
 */
using SOLRATRA.FX.Core.Common;
using SOLRATRA.FX.Core.Constant;

namespace SOLRATRA.FX.Core.Lighting
{
    public sealed class LightingCapabilities
    {
         public Effect SupportedEffects { get; }
         public TextValueList Tempo { get; }
         public TextValueList Duration { get; }
         public BrightnessControlLevel BrightnessControlLevel { get; }
         /// <summary>
         /// A MinMaxValues such as (0, 100, 10) gives the allowed brightness range and step.
         /// </summary>
         public MinMaxValues Brightness { get; }
         public Direction Directions { get; }
         public MinMaxValues Angle { get; }
         public bool OnKeyPressSupported { get; }
         public bool CanChangeBootupAnimation { get; }
         public CustomAnimationSupportLevel CustomAnimationsSupport { get; }
         public bool IsOverlappingSupported { get; set; }

        public LightingCapabilities(Effect supportedEffects, TextValueList tempo, TextValueList duration, BrightnessControlLevel brightnessControlLevel,
                                    MinMaxValues brightness, Direction directions, MinMaxValues angle, bool onKeyPressSupported,
                                    bool canChangeBootupAnimation, CustomAnimationSupportLevel customAnimationsSupport)
        {
            SupportedEffects = supportedEffects;
            Tempo = tempo;
            Duration = duration;
            BrightnessControlLevel = brightnessControlLevel;
            Brightness = brightness;
            Directions = directions;
            Angle = angle;
            OnKeyPressSupported = onKeyPressSupported;
            CanChangeBootupAnimation = canChangeBootupAnimation;
            CustomAnimationsSupport = customAnimationsSupport;
        }
    }
}
