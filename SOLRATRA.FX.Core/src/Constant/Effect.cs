/*
 * Lighting effect flags. Morph | Color is 1 + 4 = 5.
 */
using System;

namespace SOLRATRA.FX.Core.Constant
{
    [Flags]
    public enum Effect
    {
        Morph = 1 << 0,
        Pulse = 1 << 1,
        Color = 1 << 2
    }
}
