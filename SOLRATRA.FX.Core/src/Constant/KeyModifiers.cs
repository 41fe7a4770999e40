/*
 * Keyboard modifier flags. Ctrl | Alt is 2 + 4 = 6.
 */
using System;

namespace SOLRATRA.FX.Core.Constant
{
    [Flags]
    public enum KeyModifiers
    {
        None    = 0,
        Shift   = 1 << 0,
        Ctrl    = 1 << 1,
        Alt     = 1 << 2,
        Win     = 1 << 3
    }
}
