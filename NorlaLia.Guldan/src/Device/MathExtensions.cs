/*
 * Rounds an int half-up to a multiple of nearest; steps that are not positive multiples of ten
 * return 200.
 */
namespace NorlaLia.Core.Device
{
    public static class MathExtensions
    {
        public static int Round(this int i, int nearest)
        {
            if (nearest <= 0 || nearest % 10 != 0)
            {
                return 200;
            }
            else
            {
                // 5 * nearest / 10 is exactly half the step, so 147 with step 10 gives (147 + 5) /
                // 10 * 10 = 150.
                return (i + 5 * nearest / 10) / nearest * nearest;
            }
        }
    }
}
