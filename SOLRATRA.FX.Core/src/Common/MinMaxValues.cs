/*
 * Immutable integer range with a step, such as (0, 100, 5). The constructor checks no ordering
 * between min and max.
 */
namespace SOLRATRA.FX.Core.Common
{
    public sealed class MinMaxValues
    {
        public int Min { get; }
        public int Max { get; }
        public int Step { get; }

        public MinMaxValues(int min, int max, int steps)
        {
            Min = min;
            Max = max;
            Step = steps;
        }
    }
}
