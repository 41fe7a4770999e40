/*
 * Audio feature flags. None is zero, so Dolby | Nahimic equals 3.
 */
using System;

namespace SOLRATRA.FX.Core.Constant
{
    [Flags]
    public enum AudioDevCapability
    {
        None = 0,
        Dolby = 1 << 0,
        Nahimic = 1 << 1
    }
}
