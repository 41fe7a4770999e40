/*
 * Brightness control scope as flags: LED is 1, Global is 2, and both together are 3.
 */
using System;

namespace SOLRATRA.FX.Core.Constant
{
    [Flags]
    public enum BrightnessControlLevel
    {
        LED = 1 << 0,
        Global = 1 << 1,
    }
}
