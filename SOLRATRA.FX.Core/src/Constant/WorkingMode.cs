/*
 * Working mode flags. Static | Dynamic is 3, and None is zero.
 */
using System;

namespace SOLRATRA.FX.Core.Constant
{
    [Flags]
    public enum WorkingMode
    {
        None = 0,
        Static = 1 << 0,
        Dynamic = 1 << 1
    }
}
