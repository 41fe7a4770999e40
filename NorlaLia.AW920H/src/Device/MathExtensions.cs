/*
 * Rounds half-up to a multiple of nearest, so 47 to nearest 10 gives (47+5)/10*10 = 50.
 */
namespace NorlaLia.Core.Device
{
    public static class MathExtensions
    {
        public static int Round(this int i, int nearest)
        {
            if (nearest <= 0 || nearest % 10 != 0)
                return 200;

            return (i + (5 * nearest) / 10) / nearest * nearest;
        }
    }
}
