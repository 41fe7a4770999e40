/*
 * One animation step: effect flags, brightness, tempo, duration and an array of uint colors.
 */
using SOLRATRA.FX.Core.Constant;

namespace SOLRATRA.FX.Core.Lighting
{
    public sealed class LightingAction
    {
        public Effect Effect { get; set;}
        public int Brightness { get; set;}
        public uint[] Color { get; set;}
        public int Tempo { get; set;}
        public int Duration { get; set;}
    }
}
