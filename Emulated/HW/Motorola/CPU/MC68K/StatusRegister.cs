/*
 * Keeps the 16-bit status register as a flags enum and splits it into the system byte (high eight
 * bits) and the user byte (low eight bits), with CCR as another name for the user byte. ToString
 * writes one letter per flag, upper case when set and lower case when clear.
 */
using System;
using System.Text;

namespace Emulated.HW.Motorola.CPU.MC68K
{
    public class StatusRegister
    {
        [Flags]
        public enum SRFlags : ushort
        {
            Carry = 0x01,
            Overflow = 0x02,
            Zero = 0x04,
            Negative = 0x08,            
            Extend = 0x10,
            M_Mode = 0x1000,            // Master/Interupt State
            SupervisorMode = 0x2000,
            TraceMode = 0x8000
        }


        private SRFlags _statusRegister;

        public byte SystemByte
        {
            get { return (byte)((ushort)_statusRegister >> 8); }
            // Keeps the low byte and replaces the high one: 0x2715 with value 0x00 becomes 0x0015.
            internal set { _statusRegister = (SRFlags)(((ushort)_statusRegister & 0xff) | (ushort)((value & 0xff) << 8)); }
        }

        public byte UserByte
        {
            get { return (byte)((ushort)_statusRegister & 0x00ff); }
            // Keeps the high byte and replaces the low one: 0x2715 with value 0x00 becomes 0x2700.
            internal set { _statusRegister = (SRFlags)(((ushort)_statusRegister & 0xff00) | (byte)(value & 0xff)); }
        }

        public byte CCR { get{ return UserByte; } internal set { UserByte = value; } }

        /// <summary>
        /// Only the system byte is zeroed; the condition codes in the user byte keep their values.
        /// </summary>
        public void Clear()
        {
            this.SystemByte = 0;
        }

        public override string ToString()
        {
            StringBuilder strBuilder = new StringBuilder();

            // T S M N Z O C

            if ((_statusRegister & SRFlags.TraceMode) != 0) { strBuilder.Append("T"); } else { strBuilder.Append("t"); }
            if ((_statusRegister & SRFlags.SupervisorMode) != 0) { strBuilder.Append("S"); } else { strBuilder.Append("s"); }
            if ((_statusRegister & SRFlags.M_Mode) != 0) { strBuilder.Append("M"); } else { strBuilder.Append("m"); }

            if ((_statusRegister & SRFlags.Negative) != 0) { strBuilder.Append("N"); } else { strBuilder.Append("n"); }
            if ((_statusRegister & SRFlags.Zero) != 0) { strBuilder.Append("Z"); } else { strBuilder.Append("z"); }
            if ((_statusRegister & SRFlags.Overflow) != 0) { strBuilder.Append("O"); } else { strBuilder.Append("o"); }
            if ((_statusRegister & SRFlags.Carry) != 0) { strBuilder.Append("C"); } else { strBuilder.Append("c"); }

            return strBuilder.ToString();
        }
    }
}
