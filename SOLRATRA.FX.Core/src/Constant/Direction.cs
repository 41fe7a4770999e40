/*
 * Flag set of lighting directions, one bit per direction so that capabilities can list several.
 * For instance LeftToRight | Clockwise is 1 + 16 = 17, and None is zero.
 */
using System;

namespace SOLRATRA.FX.Core.Constant
{
    [Flags]
    public enum Direction
    {
        None = 0,
        LeftToRight = 1 << 0,
        RightToLeft = 1 << 1,
        DownToUp = 1 << 2,
        UpToDown = 1 << 3,
        Clockwise = 1 << 4,
        CounterClockwise = 1 << 5,
        LeftToRightThenRightToLeft = 1 << 6,
        RightToLeftThenLeftToRight = 1 << 7,
        // The keyboards' own directions (the Martell's and the Tully's LightingDevice).
        ToTheFront = 1 << 8,
        ToTheBack = 1 << 9,
        CenterOutsideRight = 1 << 10,
        CenterOutsideLeft = 1 << 11
    }
}
