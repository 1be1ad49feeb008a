/*
 * Describes CPU registers for display. RegisterDetail holds a name, an optional alias, a value
 * widened to 32 bits, a size and a presentation style, and RegisterInfo collects details by name
 * together with a flags string. The constructor overload picks the size from the value's type: 1
 * for bool, 2 for byte, 4 for UInt16 and 8 for UInt32, which is twice the byte width for the
 * integer types.
 */
using Emulated.Lib;
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Net.WebSockets;

namespace Emulated.HW.Common.CPU
{
    public class RegisterDetail
    {
        public String registerName { get; set; }
        public String? registerAlias { get; set; }
        public byte registerSize { get; set; }
        public UInt32 registerValue { get; set; }

        /// <summary>
        /// Truncates to the low byte, so a value of 0x1234 gives 0x34; the ushort getter below
        /// keeps the low 16 bits the same way.
        /// </summary>
        public byte getByteRegisterValue()
        {
            return (byte)registerValue;
        }

        public ushort getShortRegisterValue()
        {
            return (ushort)registerValue;
        }

        public Numeric.NumericPresentation registerPresentation { get; set; } = Numeric.NumericPresentation.SYSTEM;

        /// <summary>
        /// A random GUID name keeps unnamed details from colliding as dictionary keys; size stays
        /// 0.
        /// </summary>
        public RegisterDetail() {
            this.registerName = Guid.NewGuid().ToString();
            this.registerSize = 0;
            this.registerAlias = String.Empty;
        }
        public RegisterDetail(string name, UInt16 value, string alias="")
        {
            registerName = name;
            registerAlias = alias;
            registerValue = value;
            registerSize = 4;
        }


        public RegisterDetail(string name, UInt32 value, string alias = "")
        {
            registerName = name;
            registerAlias = alias;
            registerValue = value;
            registerSize = 8;
        }


        public RegisterDetail(string name, UInt16 value, Numeric.NumericPresentation presentation, string alias = "")
        {
            registerName = name;
            registerAlias = alias;
            registerValue = value;
            registerSize = 4;
            registerPresentation = presentation;
        }

        public RegisterDetail(string name, byte value, string alias = "")
        {
            registerName = name;
            registerAlias = alias;
            registerValue = value;
            registerSize = 2;
        }

        public RegisterDetail(string name, bool value, string alias = "")
        {
            registerName = name;
            registerAlias = alias;
            // A bool is stored as 1 for true and 0 for false.
            registerValue = (UInt32)(value ? 1 : 0);
            registerSize = 1;
        }


    }

    public class RegisterInfo
    {
        public Dictionary<string, RegisterDetail> Registers = new Dictionary<string, RegisterDetail>();
        public string Flags { get; set; }
        public RegisterInfo() {
            Clear();
        }

        /// <summary>
        /// Only called by the constructor, so a new instance starts empty with a blank flags
        /// string.
        /// </summary>
        void Clear() { 
            Registers.Clear();
            Flags = String.Empty;
        }

        /// <summary>
        /// Unknown names give null rather than an exception.
        /// </summary>
        public RegisterDetail GetRegisterByName(string name)
        {
            RegisterDetail ret = null;
            if (Registers.TryGetValue(name, out ret))
                return ret;

            return null;
        }

        /// <summary>
        /// Dictionary.Add throws on a duplicate registerName, so this either returns true or
        /// throws; it never returns false.
        /// </summary>
        public bool AddRegister(RegisterDetail rd)
        {
            Registers.Add(rd.registerName, rd);
            return true;
        }
                 
    }
}
