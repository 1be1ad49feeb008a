/*
 * Splits a double into a decimal mantissa and a power of ten by formatting it with "E17" and
 * cutting at the E, so 1234.5 gives 1.2345 and 3.
 */
using System;

namespace Emulated.Lib
{
    public static class DoubleParser
    {
        public static int GetExponent(double d)
        {
            return Convert.ToInt32(ExtractScientificNotationParts(d)[1]);

        }

        public static double GetMantissa(double d)
        {
            return Convert.ToDouble(ExtractScientificNotationParts(d)[0]);
        }
        static string[] ExtractScientificNotationParts(double d)
        {
            // The exponent part keeps its sign and zeros, like "+003", which Convert.ToInt32
            // accepts.
            string[] parts = d.ToString("E17").Split('E');
            if (parts.Length != 2)
            {
                throw new ArgumentException();
            }
            return parts;
        }
    
    }
}
