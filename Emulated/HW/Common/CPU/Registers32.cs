/*
 * A fixed-size file of 32-bit registers indexed from 0. Out-of-range indices throw
 * IndexOutOfRangeException, and Clear zeroes the backing array.
 */
using System;
using System.Security.Cryptography;

namespace Emulated.HW.Common.CPU
{
    /// <summary>
    /// An indexed register file of 32-bit values.
    /// </summary>
    public class Registers32
    {
        int _numRegs = 0;
        bool _reg0isAlways0 = false;
        uint[] values = null;
        
        /// <summary>
        /// With is_int_reg set (the integer file, whose register 0 is zero), register 0 always
        /// reads 0 and ignores writes.
        /// </summary>
        public Registers32(int numRegs, bool is_int_reg = false)
        {
            _numRegs = numRegs;            
            _reg0isAlways0 = is_int_reg;
            values = new uint[numRegs];
        }

        public uint this[int index]
        { 
            get 
            { 
                // The register-0 test runs before the range test, so with the option set, index 0
                // reads 0 and ignores writes even when numRegs is 0.
                if (index == 0 && _reg0isAlways0)
                    return 0;
                if (index >= 0 && index < _numRegs)
                    return values[index];
                // With 32 registers the valid indices are 0–31, and the message shows "(0-31)".
                throw new IndexOutOfRangeException($"Index is out of range (0-{_numRegs-1})");
            }

            set 
            {
                if (index == 0 && _reg0isAlways0)
                    return;
                if (index >= 0 && index < _numRegs)
                {                  
                    values[index] = value;
                }
                else
                {
                    throw new IndexOutOfRangeException($"Index is out of range (0-{_numRegs-1})");
                }

            }
        }

        internal void Clear()
        {
            for (int i=0; i<_numRegs; i++)
            {
                values[i] = 0;
            }
        }
    }
}
