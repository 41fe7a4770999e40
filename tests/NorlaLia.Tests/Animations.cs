using System.Collections.Generic;
using SOLRATRA.FX.Core.Constant;
using SOLRATRA.FX.Core.Lighting;

namespace NorlaLia.Tests
{
    /// <summary>
    /// Animations for the lighting tests. Kept apart from the test classes, whose static device
    /// files take over NORLALIA_DEVICES when they are first touched.
    /// </summary>
    internal static class Animations
    {
        /// <summary>One action on LED 1 at full brightness and medium tempo.</summary>
        internal static Animation Custom(Effect effect, params uint[] colors) =>
            new Animation(1, "custom")
            {
                Sequence = new List<Sequence> { new Sequence { LEDs = new List<int> { 1 }, Actions = new List<LightingAction> { new LightingAction { Effect = effect, Brightness = 100, Color = colors, Tempo = 1 } } } }
            };
    }
}
