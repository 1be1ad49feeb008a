/*
 * Parses and formats integers according to one process-wide presentation mode held in
 * currentNumericPresentation. ParseIntValue chooses a radix from the prefix and then the mode,
 * returning -1 when parsing throws. Every Num2Str overload funnels into the long overload, which
 * renders hex, decimal or octal with a prefix taken from the global mode rather than its own
 * argument. Num2SignedString prints an 8, 16 or 32-bit two's-complement value as signed hex, and
 * the extension methods let Num2Str be called on a value.
 */
using System;

namespace Emulated.Lib
{
    public static class Numeric
    {
        /// <summary>
        /// The many aliases collapse onto five distinct values, Default through UseAlias, so the
        /// switches below only handle those five.
        /// </summary>
        public enum NumericPresentation { Default, Hex, CmbHex, Decimal, Octal, UseAlias=5,
            DEFAULT = Default, SYSTEM = Default, HEX = Hex, Hexadecimal = Hex, hexadecimal = Hex, HEX8 = Hex, HEX16 = Hex, AtAndHexa = Hex,
            Motorola68K = CmbHex, DECIMAL = Decimal, decimalSigned = Decimal, decimalUnsigned = Decimal, OCTAL = Octal, OctalBitPattern = Octal, ALIAS = UseAlias }
        /// <summary>
        /// Shared mutable state: changing it alters both how ParseIntValue reads bare digits and
        /// which prefix every formatter writes.
        /// </summary>
        public static NumericPresentation currentNumericPresentation = NumericPresentation.Hex;

        public static UInt16 ParseShortValue(string value)
        {
            // Keeps the low 16 bits, so the -1 failure result becomes 0xFFFF.
            return (ushort)ParseIntValue(value);
          
        }
        public static int ParseIntValue(string value)
        {


            value = value.Trim();
             try
            { 
                // Prefix order sets priority: "d" forces decimal, then "0x" or hex mode (but not "$"),
                // then "$" or CmbHex mode, then "o" for octal.
                if (value.StartsWith("d") | value.StartsWith("D"))
                {
                    // For example "d12" gives 12.
                    return int.Parse(value.Substring(1), System.Globalization.NumberStyles.Integer);
                }
                else if (value.StartsWith("0x") | value.StartsWith("0X") || (currentNumericPresentation == NumericPresentation.Hex && !value.StartsWith("$")))
                {

                    // A bare value reaching here in Hex mode gets a 0x so that Substring(2) strips
                    // exactly the prefix, e.g. "1F" gives 31 and "10" gives 16.
                    if (value.Length <= 1)
                    {
                        value = "0x" + value;
                    }else //Lenght = 2 or greater
                    if (value[1] != 'x' && value[1] != 'X')
                    {
                        value = "0x" + value;
                    }
                    return int.Parse(value.Substring(2), System.Globalization.NumberStyles.HexNumber);
                } 
                else if (value.StartsWith("$") || currentNumericPresentation == NumericPresentation.CmbHex)
                {
                    // A bare value gets a $ so that Substring(1) strips exactly one prefix
                    // character, e.g. in CmbHex mode "A" becomes "$A" and parses as 10.
                    if (value.Length <= 1)
                    {
                        value = "$" + value;
                    } else //Lenght = 2 or greater
                    if(value[0]!= '$')
                    {
                        value = "$" + value;
                    }
                    return int.Parse(value.Substring(1), System.Globalization.NumberStyles.HexNumber);
                }
                else if (value.StartsWith("o") )
                {
                    // For example "o17" gives 15.
                    return Convert.ToInt32(value.Substring(1), 8);
                }
                else if (value.StartsWith("0") || (value.StartsWith("1") && value.Length == 6) || currentNumericPresentation == NumericPresentation.Octal)
                {
                    // Reached only in Default, Decimal, UseAlias or Octal mode; there a leading 0
                    // or a six-character value starting with 1 is read as octal, e.g. "177777"
                    // gives 65535.
                    return Convert.ToInt32(value, 8);
                }
                else
                    return int.Parse(value);

            }
            catch (Exception ex)
            {
                // Any exception inside the try, including bad digits and overflow, yields -1.
                return -1;
            }
        }
     


        public static string Num2Str(uint n, byte len, Numeric.NumericPresentation p, bool trim)
        {
            // Reinterpreting through int makes 0xFFFFFFFF arrive as -1, which the hex path turns
            // back into FFFFFFFF for len 8.
            return Num2Str((long)(int)n, len, p, trim);
        }

        public static string Num2Str(uint n, byte len = 4, bool trim = false)
        {
            return Num2Str((long)(int)n, len, currentNumericPresentation, trim);
        }
        public static string Num2Str(UInt16 n, byte len = 4, bool trim = false)
        {
            return Numeric.Num2Str((UInt32)n, len, currentNumericPresentation, trim);
        }
      

        public static string Num2Str(int n, byte len = 4, bool trim = false)
        {
            return Num2Str((long)n, len, currentNumericPresentation, trim);
        }



        /// <summary>
        /// Values above long.MaxValue arrive negative after the cast.
        /// </summary>
        public static string Num2Str(ulong n, byte len = 8, bool trim = false)
        {
            return Num2Str((long)n, len, currentNumericPresentation, trim);
        }

        /// <summary>
        /// A len of 2 first cuts the value to its low byte, so -1 prints as FF. A p of Default or
        /// UseAlias matches no case and yields an empty string. The 0x or $ prefix follows the
        /// global mode, not p.
        /// </summary>
        public static string Num2Str(long n, byte len, Numeric.NumericPresentation p,  bool trim)
        {
            bool sign = false;
            string ret = "";

            if(len == 2)
            {
                n = ((byte)n);
            }

            if (n < 0)
            {
                sign = true;
                n = 0 - n;
            }

            string prefix = getNumeriStyle();

            switch (p)
            {
                case NumericPresentation.Hex:
                case NumericPresentation.CmbHex:
                    // Hex shows the two's complement of the width, so -0x37 in 8 digits is FFFFFFC9.
                    if (sign) n = (1L << (len * 4)) - n;

                    // Other lengths use X2, which is a minimum width, so the byte-masked len 2
                    // values always give two digits.
                    if (len == 4)
                    {
                        ret += prefix + $"{n:X4}";
                    }
                    else if (len == 8)
                    {
                        ret += prefix + $"{n:X8}";
                    }
                    else
                    {
                        ret += prefix + $"{n:X2}";
                    }

                    break;
           
                case NumericPresentation.Decimal:
                    ret = n.ToString();
                    if(sign)
                        ret =  "-"  +  ret;
                    break;

                case NumericPresentation.Octal:
                    ret = System.Convert.ToString(n, 8);
                    if (sign)
                        ret = "-" + ret;

                    // For example 8 gives "000010 " and -8 gives "-00010 ", each seven characters
                    // including the trailing space.
                    int sz = 6;
                    if (len == 8)
                    {
                        sz = 8;
                    }

                    if (!trim)
                    {

                        // Unless trimmed, octal is zero-padded to 6 digits (8 when len is 8), the
                        // zeros after a minus sign, and given one trailing space for column
                        // alignment.
                        ret = sign ? "-" + ret.Substring(1).PadLeft(sz - 1, '0') : ret.PadLeft(sz, '0');
                        ret = ret.PadRight(sz + 1);
                    }

                    break;
            } //switch() p

            if (trim)
            {
                // Trimming only strips whitespace; for octal the padding above was already skipped
                // when trim is set.
                ret = ret.Trim();
            }


            return ret;
        }

        /// <summary>
        /// The prefix comes from the global mode: 0x for Hex, $ for CmbHex, and none otherwise.
        /// </summary>
        private static string getNumeriStyle()
        {
            switch(currentNumericPresentation)
            {
                case NumericPresentation.Default:
                case NumericPresentation.UseAlias:
                case NumericPresentation.Decimal:
                case NumericPresentation.Octal:
                    break;
                case NumericPresentation.Hex:
                    return "0x";
                
                case NumericPresentation.CmbHex:
                    return "$";
            }

            return "";
        }
        /// <summary>
        /// Example with size 16 and 0xFFFE: the sign bit is set, so the magnitude (0 - val) masked
        /// to 15 bits is 2, printed as -0x0002 in Hex mode. Sizes other than 8, 16 and 32 print
        /// INVALID SIZE after the prefix.
        /// </summary>
        public static string Num2SignedString(UInt64 val, byte size)
        {
            string ret = "";

            // The value is masked to size bits; the shift is on 64 bits, so size 32 keeps all 32.
            UInt32 mask = (UInt32)((1UL << size) - 1);
            UInt32 negative = (UInt32)1 << (size - 1);
         
            bool isNeg = false;
            val &= mask; //Make sure val is not larger than SIZE bits

            // From here mask covers only the magnitude bits below the sign bit.
            mask= (UInt32)((1 << (size - 1)) - 1);

            // The sign bit alone is the most negative value, shown as -$80, -$8000 or -$80000000.
            if(val == negative)
            {
                isNeg = true;
            } else
            if ( (val & negative) != 0)
            {
                isNeg = true;
                val = (0 - val) & mask; //KEEP SIZE_1 bits
            }
            else
            {
                val &= mask;
            }

            switch (size)
            {
                case 8:
                    ret = $"{val:X2}";
                    break;
                case 16:
                    ret = $"{val:X4}";
                    break;
                case 32:
                    ret = $"{val:X8}";
                    break;
                default:
                    ret = $"INVALID SIZE {size}";
                    break;
            }

            string prefix = getNumeriStyle();

            if (isNeg)
            {               
                ret = "-" + prefix + ret;
            }
            else
                ret = prefix + ret;

            return ret;
        }

 
    }

    /// <summary>
    /// Num2Str called on a value, as in regs.P.Num2Str(4).
    /// </summary>
    public static class NumericExtensions
    {
        /// <summary>
        /// Each forwards to the matching Numeric overload, so the global mode chooses the format.
        /// </summary>
        public static string Num2Str(this uint n, byte len = 4, bool trim = false) => Numeric.Num2Str(n, len, trim);
        public static string Num2Str(this ushort n, byte len = 4, bool trim = false) => Numeric.Num2Str(n, len, trim);
        public static string Num2Str(this int n, byte len = 4, bool trim = false) => Numeric.Num2Str(n, len, trim);
    }
}
