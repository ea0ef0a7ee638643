/*
 * Finds the factor pair of input closest to its square root by stepping down from floor(sqrt). For
 * example, 12 gives (3, 4) and a prime such as 7 gives (1, 7).
 */
using System;

namespace Galsanex.Utils
{
    public static class MathUtils
    {
        public static (int, int) GetClosestFactors(int input)
        {
            int temp = (int)Math.Sqrt(input);
            while (input % temp != 0)
            {
                temp--;
            }

            return (temp, input / temp);
        }
    }
}
