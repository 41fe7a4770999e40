/*
 * Lighting contract for a device: read capabilities, LEDs, groups and predefined animations
 * through out parameters; start, stop or play animations; set the defaults, the boot animation,
 * the macro-mode colors and the global brightness. Each call returns a Result code.
 */
using SOLRATRA.FX.Core.Constant;
using System.Collections.Generic;

namespace SOLRATRA.FX.Core.Lighting
{
    public interface ILightingManager
    {
        Result GetLightingCapabilites(out LightingCapabilities lightingCapabilities);
        Result GetLeds(out IList<Led> leds);
        Result GetGroups(out IList<Group> groups);
        Result GetPredefinedAnimations(out IList<PredefinedAnimation> animations);
        Result StartAnimation(int animationId);
        Result StopAnimation();
        Result SetDefaultCustomAnimation(Animation animation);
        Result SetDefaultPredefinedAnimation(PredefinedAnimation animation);
        Result PlayAnimation(Animation animation);
        Result PlayCustomizedPredifinedAnimation(PredefinedAnimation animation);
        Result SetBootupAnimation(int animationId);
        Result SetColorsForMacroModes(uint[] newColors);
        /// <summary>
        /// The default value false is compiled into each caller, so changing it requires the
        /// callers to be rebuilt.
        /// </summary>
        Result SetGlobalBrightnessLevel(int brightness, bool includePowerStatus = false);
    }
}
