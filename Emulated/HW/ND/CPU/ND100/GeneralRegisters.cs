/*
 * Holds one register set of the emulated CPU. StatusRegister keeps eight flags as booleans and
 * converts them to and from a packed byte and a letter string. GeneralRegisters pairs one
 * StatusRegister with seven 16-bit registers. Clear zeroes everything, and the constructor creates
 * the status register before calling Clear, because Clear uses it.
 */
using System;
using System.Dynamic;
using System.Runtime.CompilerServices;

namespace Emulated.HW.ND.CPU.ND100
{    
    public class StatusRegister
    {
        public bool C { get; set; }         // Carry 0=No carry, 1=Carry
        public bool Q { get; set; }         // Q 0=Input sign not equal to output, else equal
        public bool O { get; set; }         // Overflow 0=No overflow, 1=Overflow
        public bool Z { get; set; }         // Zero 0=Not zero, 1=Zero
        public bool K { get; set; }         // KOD 0=No error, 1=Error
        public bool TG { get; set; }        // TG Register 2. in data instr., 0=->A, 1->T
        public bool M { get; set; }         // Memory Bank 0=High, 1=Low
        public bool PTM { get; set; }       // Page table mode 1=ON, 0=OFF

        /// <summary>
        /// Packs the flags low bit first in the order PTM, TG, K, Z, Q, O, C, M. For example, Z and
        /// C set give 8 + 64 = 72. WriteBits is its exact inverse, so a byte written and then read
        /// back comes out unchanged.
        /// </summary>
        public byte ReadBits()
        {
            byte bits = 0;

            if (PTM) bits |= 1;
            if (TG)  bits |= 2;
            if (K)   bits |= 4;
            if (Z)   bits |= 8;
            if (Q)   bits |= 16;
            if (O)   bits |= 32;
            if (C)   bits |= 64;
            if (M)   bits |= 128;
            return bits;
        }

        public void WriteBits(byte bits)
        {
            PTM = (bits & 1) != 0;
            TG = (bits & 2) != 0;
            K = (bits & 4) != 0;
            Z = (bits & 8) != 0;
            Q = (bits & 16) != 0;
            O = (bits & 32) != 0;
            C = (bits & 64) != 0;
            M = (bits & 128) != 0;
        }

        /// <summary>
        /// Gives one letter per flag in the same order as the bit layout, uppercase when the flag
        /// is set, so Z alone reads "ptkZqocm".
        /// </summary>
        internal string ReadString()
        {
            string bits = "";

            if (PTM) bits += "P";
            else bits += "p";

            if (TG) bits += "T";
            else bits += "t";

            if (K) bits += "K";
            else bits += "k";

            if (Z) bits += "Z";
            else bits += "z";

            if (Q) bits += "Q";
            else bits += "q";

            if (O) bits += "O";
            else bits += "o";

            if (C) bits += "C";
            else bits += "c";

            if (M) bits += "M";
            else bits += "m";
            return bits;
        }

        public void Clear()
        {
            C = false;
            Q = false;
            O = false;
            Z = false;
            K = false;
            TG = false;
            M = false;
            PTM = false;
        }
    }

    public class GeneralRegisters
    {
        public StatusRegister STS
        {
            get;
            internal set;
        }

        public UInt16 A { get; set; }
        public UInt16 D { get; set; }
        public UInt16 T { get; set; }
        public UInt16 L { get; set; }
        public UInt16 X { get; set; }
        public UInt16 B { get; set; }
        public UInt16 P { get; set; }

        public void Clear()
        {
            STS.Clear();
            A = D = T = L = X = B = P = 0;
        }

        public GeneralRegisters()
        {
            // STS must exist before Clear runs, because Clear also clears it.
            STS = new StatusRegister();
            Clear();
        }
    }
}
