using System;

namespace Emulated.Lib
{
    /// <summary>
    /// Only the four-parameter constructor sets NO_ERROR and only oldFromDouble sets OVERFLOW, both
    /// into the private Error property.
    /// </summary>
    public enum FPPError
    {
        NO_ERROR,
        UNDERFLOW,
        OVERFLOW
    }
    public class FPP
    {

        /// <summary>
        /// FPP32 and FPP48 share the values of ND32Bit and ND48Bit, so they reach the same
        /// constructor cases.
        /// </summary>
        public enum FPPType { UNKNOWN, IEEE754_SinglePrecision, IEEE754_DoublePrecision, ND32Bit, ND48Bit, FPP32 = ND32Bit, FPP48 = ND48Bit, PDP32Bit, PDP64Bit }

        internal FPPType fpp_type { get; }
        public int ExponentLength { get; }
        public int MantissaLength { get; }
        public int Bias { get; }
        public bool HiddenBit { get; }

        public ulong Mantissa { get; set; }
        /// <summary>
        /// Unbiased: FromLong subtracts Bias and ToLong adds it back, so for ND32Bit a stored field
        /// of 257 reads as 0.
        /// </summary>
        public int Exponent { get; set; }
        public bool Sign { get; set; }

        internal bool IsZero;

        private FPPError Error { get; set; }
        /// <summary>
        /// The word is ExponentLength + MantissaLength + 1 sign bit wide, e.g. ND32Bit gives 9 + 22
        /// + 1 = 32 and ND48Bit gives 15 + 32 + 1 = 48; UNKNOWN falls to the default case and
        /// throws.
        /// </summary>
        public FPP(FPPType type)
        {
            fpp_type = type;
            switch(type)
            {
                case FPPType.IEEE754_SinglePrecision:
                    ExponentLength = 8;
                    MantissaLength = 23;
                    Bias = 127;
                    HiddenBit = false;
                    break;

                case FPPType.IEEE754_DoublePrecision:
                    ExponentLength = 11;
                    MantissaLength = 52;
                    Bias = 1023;
                    HiddenBit = false;
                    break;

                case FPPType.ND32Bit:
                    ExponentLength = 9;
                    MantissaLength = 22;
                    Bias = 257;
                    HiddenBit = true;
                    break;

                case FPPType.ND48Bit:
                    ExponentLength = 15;
                    MantissaLength = 32;
                    Bias = 16384;
                    HiddenBit = true;
                    break;

                case FPPType.PDP32Bit:
                    ExponentLength = 8;
                    MantissaLength = 23;
                    Bias = 128;
                    HiddenBit = true;
                    break;

                case FPPType.PDP64Bit:
                    ExponentLength = 8;
                    MantissaLength = 55;
                    Bias = 128;
                    HiddenBit = true;
                    break;


                default:
                    throw new Exception("Unknown FPP Type");

            }
            
        }



        public FPP(int exponentLength, int mantissaLength, int bias, bool hiddenBit)
        {
            fpp_type = FPP.FPPType.UNKNOWN;
            ExponentLength = exponentLength;
            MantissaLength = mantissaLength;
            Bias = bias;
            HiddenBit = hiddenBit;
            Error= FPPError.NO_ERROR;
        }

        private void SetZero()
        {
            Mantissa = 0;
            Exponent = 0;
            Sign = false;
            IsZero= true;
        }


        /// <summary>
        /// Only an all-zero word counts as zero; a word with only the sign bit set still unpacks as
        /// a signed value.
        /// </summary>
        public void FromLong(ulong bits)
        {
            // Math.Pow goes through double, so the exponent mask is only exact for short lengths;
            // the mantissa mask is built by shifting.
            ulong MantissaMask  = (1UL << MantissaLength) - 1;
            int  ExponentMask   = (int)(Math.Pow(2, ExponentLength) - 1) ;
          

            if (bits == 0)
            {
                SetZero();
                return;
            }
            IsZero = false;
            Mantissa = bits & MantissaMask;
            Sign = ((bits >> (MantissaLength + ExponentLength)) & 0x1) != 0;
            Exponent = ((int)(bits >> MantissaLength) & ExponentMask) - Bias;
        }

        public long ToLong()
        {
                if (IsZero)
                        {
                    return 0;
                }
            ulong ret = 0;
            int wordLength = ExponentLength + MantissaLength + 1;
            ulong MantissaMask  = (1UL << MantissaLength) - 1;
            ulong ExponentMask  = (ulong)(Math.Pow(2, ExponentLength) - 1);
            ulong WordMask      = (ulong)(Math.Pow(2, wordLength) - 1);

            ret |= Mantissa & MantissaMask;

            // A negative Exponent wraps when cast to ulong, but adding Bias and masking to
            // ExponentLength bits still yields the right field, e.g. Exponent -1 with Bias 257
            // gives 256.
            ret |= (((ulong)Exponent + (ulong)Bias) & ExponentMask ) <<MantissaLength;

            if (Sign)
                ret |= 1UL << (wordLength - 1);

            ret &= WordMask;
            return (long)ret;
        }

        /// <summary>
        /// Sign, exponent and fraction come straight from the IEEE double bits, and the exponent is
        /// unbiased by 1023 whatever this format's Bias, which FromLong and ToLong use but these
        /// conversions do not. Both 0.0 and -0.0 take the zero path.
        /// </summary>
        public void FromDouble(double val)
        {
            if (val == 0)
            {
                SetZero();
                return;

            }
            IsZero = false;
            var a = BitConverter.DoubleToInt64Bits(val);
            ulong x = (ulong)a;

            Sign = (x & 0x8000000000000000) != 0;
            Exponent = (int)(x >> 52) & 2047;
            Exponent -= 1023;

            Mantissa = x & ((1UL << 52) - 1);
            int shiftVal;
            if (MantissaLength >= 52)
            {

                shiftVal = (MantissaLength - 52);
                Mantissa <<= shiftVal;
                return;
            }
            shiftVal = (52 - MantissaLength);
            // Narrower formats truncate, e.g. ND32Bit keeps the top 22 of the 52 fraction bits.
            Mantissa >>= shiftVal;

        }
        /// <summary>
        /// Joins the integer part with a fraction from Double2Mantissa and takes the integer part's
        /// highest set bit as the exponent, plus one with HiddenBit, e.g. 5.5 (integer part 101
        /// binary) gives 2, or 3 with HiddenBit. It leaves IsZero untouched.
        /// </summary>
        public void oldFromDouble(double val)
        {
            long MantissaMask = (1L << MantissaLength) - 1;
            if (val == 0.0)
            {
                Sign = false;
                Mantissa = 0;
                Exponent = 0;
                return;
            }
            if (val < 0.0)
            {
                Sign = true;
                val *= -1;
            }
            else { Sign = false; }
            long intPart, mant;
            long normalizedRet = 0;

            intPart = (long)val;
            mant = Double2Mantissa(val - intPart);
            normalizedRet = (intPart << MantissaLength) | mant;

            int idx = 0;
            for (int i = 0; i < MantissaLength; i++)
            {

                if ((intPart & (1 << i)) != 0) { idx = i; }
            }

            Exponent = idx;

            if (HiddenBit)
                Exponent += 1;

            Mantissa = (ulong)(normalizedRet >> idx);
            Mantissa &= (ulong)MantissaMask;

            if (Exponent > Int16.MaxValue)
            {
                Error = FPPError.OVERFLOW;
            }
        }

        /// <summary>
        /// Rebiases by 1023 and fits Mantissa to 52 bits, so Exponent 0 with Mantissa 0 yields the
        /// bits of 1.0; the exponent is masked to the 11-bit field.
        /// </summary>
        public double ToDouble()
        {
            if (this.IsZero) {
                return 0;       }
            int shiftVal;
  
            long exp = Exponent;
            long mant = (long)Mantissa;

            exp += 1023;
            if (MantissaLength >= 52)
            {
                shiftVal = (MantissaLength - 52);
                mant >>= shiftVal;
                
            }
            else
            {
                shiftVal = (52 - MantissaLength);
                mant <<= shiftVal;
            }

            long res = 0;
               
            if (Sign)
                res |= (long)1 << 63;

            res |= ((exp & 0x7FFL) << 52);
            res |= (mant & ((1L << 52) - 1));

            return BitConverter.Int64BitsToDouble(res);
        }

        /// <summary>
        /// Adds 1 to the fraction only when HiddenBit is false, then applies Sign and scales by 2
        /// to the power Exponent.
        /// </summary>
        public double oldToDouble()
        {
            double ret = 0;

            ret = Mantissa2Double();

            if (!HiddenBit)
                ret += 1;

            if (Sign)
                ret *= -1;

            ret *= System.Math.Pow(2, Exponent);


            return ret;
        }
        /// <summary>
        /// Sums MantissaLength bits from the top with weights 1/2, 1/4 and so on; with HiddenBit
        /// the inserted bit is read first, so MantissaLength 3 and Mantissa 100 binary give 0.75,
        /// or 0.5 without it.
        /// </summary>
        internal double Mantissa2Double()
        {
            int idx = MantissaLength;
            double myResult, temp;

            ulong mant = Mantissa;
            if (HiddenBit)
            {
                idx += 1;
                mant |= (ulong)1 << (idx - 1);
            }
            myResult = 0;
            for (int i = -1; i >= -MantissaLength; i--)
            {
                temp = (mant >> (idx - 1) & 0x1) * Math.Pow(2, i);

                myResult += temp;
                idx--;
            }

            return myResult;

        }
        /// <summary>
        /// Greedy binary expansion: each bit from weight 1/2 downward is set when the running total
        /// plus its weight stays within value, e.g. four bits for 0.625 give 1010 binary.
        /// </summary>
        internal long Double2Mantissa(double value)
        {
            int idx;
            double bit, calc;
            long ret = 0;

            idx = MantissaLength - 1;

            calc = 0;
            bit = 0;

            for (int i = -1; i >= -MantissaLength; i--)
            {

                calc = bit + System.Math.Pow(2, i);

                if (calc > value)
                {
                    ret &= ~(1 << idx);
                }
                else
                {

                    ret |= (1 << idx);
                    bit = calc;
                }
                idx--;
            }
            return ret;
        }

        /// <summary>
        /// Joins three 16-bit words into a 48-bit word, high word in bits 32 to 47, then unpacks it
        /// with the current layout.
        /// </summary>
        public  void From3Words(ushort bitsHi, ushort bitsMedium, ushort bitsLo)
        {
            ulong bits = 0;
            bits |= (ulong)bitsHi << 32;
            bits |= (ulong)bitsMedium << 16;
            bits |= bitsLo;

            FromLong(bits);
        }

        /// <summary>
        /// Adding scaling to the exponent multiplies the value by 2 to the power scaling; for
        /// denary 0 IsZero stays set, so the outputs still give 0.
        /// </summary>
        public void Normalize(ushort denary, short scaling)
        {
           FromDouble(denary);
           this.Exponent = Exponent + scaling;
        }



    




    }
}
