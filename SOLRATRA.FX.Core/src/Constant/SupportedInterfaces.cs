/*
 * Flags naming a device's interfaces. Lighting | Settings | FWUpgrade is 1 + 4 + 8 = 13.
 */
using System;

namespace SOLRATRA.FX.Core.Constant
{
    [Flags]
    public enum SupportedInterfaces
    {
        Lighting =  1 << 0,
        Macro = 1 << 1,
        Settings = 1 << 2,
        FWUpgrade = 1 << 3,
        OnKeyPressLighting = 1 << 4
    }
}
