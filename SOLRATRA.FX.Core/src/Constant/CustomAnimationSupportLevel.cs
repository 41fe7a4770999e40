/*
 * Custom animation support flags. Save | Play equals 3, and None means neither.
 */
using System;

namespace SOLRATRA.FX.Core.Constant
{
    [Flags]
    public enum CustomAnimationSupportLevel
    {
        None = 0,
        Save = 1 << 0,
        Play = 1 << 1
    }
}
