/*
 * Animation support scope flags. LED | Device | Power equals 7.
 */
using System;

namespace SOLRATRA.FX.Core.Constant
{
    [Flags]
    public enum SupportLevel
    {
        LED = 1 << 0,
        Device = 1 << 1,
        Power = 1 << 2
    }
}
