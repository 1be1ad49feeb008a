/*
 * Maps CPU-internal registers into the I/O page at the top of physical memory and serves word and
 * byte reads and writes to them. InitializeIOMapper registers each register or register array
 * through AddIOMap. AddIOMap stores one iomapper entry per word in IoMapperDictionary, keyed by
 * its full physical address. A memory access first asks IsAddressCpuMem whether an address belongs
 * here, then resolves the entry with GetMapper and calls its read or write delegate, which
 * forwards into regs, regs.MMU or the page-register helpers. InitializeIOMapper must run before
 * any access, and because entries are only ever added, calling it twice throws on the first
 * duplicate key.
 */
using Emulated.HW.Common.Memory;
using System;

namespace Emulated.HW.DEC.CPU.PDP11
{
    public partial class CpuPDP11
    {
        /// <summary>
        /// True only for addresses above 0x3C0000 that match a registered CPU register word; byte
        /// addresses are rounded down to their word first.
        /// </summary>
        internal bool IsAddressCpuMem(uint address, bool isByte = false)
        {
            // The test is strictly greater than, so everything at or below 0x3C0000 returns false
            // without a dictionary lookup.
            if ((address) > 0x3C0000)
            {
                if (isByte)
                {
                    // Clears bit 0, so a byte access to 0x3FFFFF looks up the PSW word at
                    // 0x3FFFFE; word accesses are looked up exactly as given.
                    address &= 0xFFFFFFFE;
                }
                if (IoMapperDictionary.ContainsKey(address))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns null when no register is mapped, and adds an index suffix for register arrays.
        /// </summary>
        public string GetCpuRegName(uint address)
        {
            // Exact-key lookup with no rounding, so an odd address names a register only if it was
            // registered at that odd address.
            var map = GetMapper(address);
            if (map == null)
            {
                return null;
            }

            // Entries with Len above 1 get their word position appended, e.g. the fourth KIPAR
            // word gives "KIPAR[3]".
            if (map.Len > 1)
            {
                return $"{map.RegName}[{map.index}]";
            }
            // A null RegName is turned into an empty string, so callers see null only for an
            // unmapped address.
            return map.RegName ?? "";
        }

        internal ushort ReadByteCpuMem(uint physicalAddress)
        {
            // Reads the containing word and then picks one half, e.g. 0x3FFFFF reads the word at
            // 0x3FFFFE and keeps its high byte.
            uint address = physicalAddress & 0xFFFFFFFE;
            uint result = ReadWordCpuMem(address);
            if ((physicalAddress & 1) != 0)
            {
                // The word came back as a ushort, so the shift alone leaves only 8 significant
                // bits.
                result = result >> 8;
            }
            else
            {
                result &= 0xFF;
            }
            return (ushort)result;
        }

        /// <summary>
        /// Unlike the memory path, an unmapped address is not a bus error here; the read simply
        /// returns 0.
        /// </summary>
        internal ushort ReadWordCpuMem(uint physicalAddress)
        {
            var map = GetMapper(physicalAddress);

            if (map == null)
            {
                return 0;
            }
            // The handler receives its own entry so shared handlers can use map.index, such as the
            // CTRL array.
            return (ushort)map.ReadWord(physicalAddress, map);
        }

        /// <summary>
        /// A write to an unmapped address is dropped without any trap.
        /// </summary>
        internal void WriteWordCpuMem(uint physicalAddress, ushort value)
        {
            var map = GetMapper(physicalAddress);
            if (map == null)
            {
                return;
            }
            map.WriteWord(physicalAddress, value, map);
        }

        /// <summary>
        /// A byte write is a read-modify-write of the whole word so the other byte is kept, e.g.
        /// word 0x1234 with byte 0xAB at the odd address becomes 0xAB34.
        /// </summary>
        internal void WriteByteCpuMem(uint physicalAddress, ushort value)
        {
            uint tempVal;
            // Only the lookup uses the even word address; ReadWord and WriteWord still receive the
            // original byte address, so a handler such as writeMBR can tell which byte is being
            // written.
            uint mask = physicalAddress & 0xFFFFFFFE;
            var map = GetMapper(mask);
            if (map == null)
            {
                return;
            }
            uint origVal = map.ReadWord(physicalAddress, map);
            if ((physicalAddress & 1) != 0)
            {
                // Odd address: the new byte goes into bits 15-8 and the old low byte is kept.
                tempVal = (((uint)value << 8) & 0xFF00) | (origVal & 0xFF);
            }
            else
            {
                // Even address: the old high byte is kept and the new byte replaces bits 7-0.
                tempVal = (origVal & 0xFF00) | ((uint)value & 0xFF);
            }
            map.WriteWord(physicalAddress, (ushort)tempVal, map);
        }

        // UNIBUS I/O ADDRESSES ARE 0x3C0000 (3932160) and above
        private void AddIOMap(iomapper map)
        {
            try
            {
                // Expands a register array into one dictionary entry per word. Adding a second map
                // over the same address throws, so ranges must not overlap.
                for (uint i = 0; i < map.Len; i++)
                {
                    // Each word gets its own copy of the entry, so Address and index can differ
                    // per word while the handlers stay shared.
                    iomapper newMap = new iomapper(map);
                    // Octal I/O-page addresses are moved to the top of 22-bit physical space, e.g.
                    // 177572 becomes 0x3FFF7A.
                    newMap.Address = newMap.Address | 0x3FE000;
                    // Worked example: KIPAR at octal 172340 is 0xF4E0, OR-ing gives 0x3FF4E0, and
                    // word i=3 lands at 0x3FF4E6.
                    newMap.Address = newMap.Address + (i * 2);
                    newMap.index = i;
                    // Dictionary.Add throws ArgumentException on a duplicate key, which ends
                    // registration partway through.
                    IoMapperDictionary.Add(newMap.Address, newMap);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        private iomapper GetMapper(uint address)
        {
            iomapper map=null;
            if (IoMapperDictionary.TryGetValue(address, out map)) {
                return map;
            }
            return null;
        }

        /// <summary>
        /// Parses base-8 text, e.g. "177776" gives 65534 (0xFFFE); a digit 8 or 9 makes Convert
        /// throw FormatException.
        /// </summary>
        internal static uint o2d(string octalValue)
        {
            return Convert.ToUInt32(octalValue, 8);
        }

        public void InitializeIOMapper(CpuType cpuType)
        {
            // UNIMAP covers 64 words from octal 170200, which is physical 0x3FF080 through
            // 0x3FF0FE.
            AddIOMap(new iomapper(
                o2d("170200"), 64, "UNIMAP",
                readUnimap, writeUniMap,
                "1170", false
                ));
            // Page registers come in 8-word groups, one per mode and kind, with the instruction
            // and data groups 16 bytes apart. The helpers below take the page number from address
            // bits 3-1.
            AddIOMap(new iomapper(
                o2d("172200"), 8, "SIPDR",
                readSIPDR, writeSIPDR,
                "1145", true
                ));
            AddIOMap(new iomapper(
                o2d("172220"), 8, "SDPDR",
                readSDPDR, writeSDPDR,
                "1145", true
                ));
            AddIOMap(new iomapper(
                o2d("172240"), 8, "SIPAR",
                readSIPAR, writeSIPAR,
                "1145", true
                ));
            AddIOMap(new iomapper(
                o2d("172260"), 8, "SDPAR",
                readSDPAR, writeSDPAR,
                "1145", true
                ));
            AddIOMap(new iomapper(
               o2d("172300"), 8, "KIPDR",
               readKIPDR, writeKIPDR,
                "1140", true
               ));
            AddIOMap(new iomapper(
                o2d("172320"), 8, "KDPDR",
                readKDPDR, writeKDPDR,
                "1145", true
                ));
            AddIOMap(new iomapper(
                o2d("172340"), 8, "KIPAR",
                readKIPAR, writeKIPAR,
                "1140", true
                ));
            AddIOMap(new iomapper(
                o2d("172360"), 8, "KDPAR",
                readKDPAR, writeKDPAR,
                "1145", true
                ));
            // MMR3 lives apart from MMR0-MMR2, at octal 172516.
            AddIOMap(new iomapper(
                o2d("172516"), 1, "MMR3",
                readMMR3, writeMMR3,
                "1145", true
                ));
            AddIOMap(new iomapper(
                o2d("177572"), 1, "MMR0",
                readMMR0, writeMMR0,
                "1140", true
                ));

            // MMR1 and MMR2 take writeIgnored, so software can read these registers but writes to
            // them are discarded.
            AddIOMap(new iomapper(
                o2d("177574"), 1, "MMR1",
                readMMR1, writeIgnored,
                "1145", true
                ));
            AddIOMap(new iomapper(
                o2d("177576"), 1, "MMR2",
                readMMR2, writeIgnored,
                "1140", true
                ));
            AddIOMap(new iomapper(
                o2d("177600"), 8, "UIPDR",
                readUIPDR, writeUIPDR,
                "1140", true
                ));
            AddIOMap(new iomapper(
                o2d("177620"), 8, "UDPDR",
                readUDPDR, writeUDPDR,
                "1145", true
                ));
            AddIOMap(new iomapper(
                o2d("177640"), 8, "UIPAR",
                readUIPAR, writeUIPAR,
                "1140", true
                ));
            AddIOMap(new iomapper(
                o2d("177660"), 8, "UDPAR",
                readUDPAR, writeUDPAR,
                "1145", true
                ));

            //start of classic I/O
            AddIOMap(new iomapper(
                o2d("177700"), 1, "R0SET0",
                readRSET0, writeRSET0,
                "", false
                ));
            // Each general register has its own entry at consecutive octal addresses, including
            // odd ones such as 177701. All six share one handler pair, which picks the register
            // from address & 7, e.g. 177703 is 0x3FFFC3 and gives R3.
            AddIOMap(new iomapper(
                o2d("177701"), 1, "R1SET0",
                readRSET0, writeRSET0,
                "", false
                ));
            AddIOMap(new iomapper(
                o2d("177702"), 1, "R2SET0",
                readRSET0, writeRSET0,
                "", false
                ));
            AddIOMap(new iomapper(
                o2d("177703"), 1, "R3SET0",
                readRSET0, writeRSET0,
                "", false
                ));
            AddIOMap(new iomapper(
                o2d("177704"), 1, "R4SET0",
                readRSET0, writeRSET0,
                "", false
                ));
            AddIOMap(new iomapper(
                o2d("177705"), 1, "R5SET0",
                readRSET0, writeRSET0,
                "", false
                ));
            // R6 and R7 get dedicated handlers, because SP has one copy per mode while PC has a
            // single copy.
            AddIOMap(new iomapper(
                o2d("177706"), 1, "R6KERNEL",
                readR6KERNEL, writeR6KERNEL,
                "", false
                ));
            AddIOMap(new iomapper(
                o2d("177707"), 1, "R7KERNEL",
                readR7KERNEL, writeR7KERNEL,
                "", false
                ));
            // The second register set uses the same decoding, e.g. 177710 is 0x3FFFC8 and selects
            // R0 of set 1.
            AddIOMap(new iomapper(
                o2d("177710"), 1, "R0SET1",
                readRSET1, writeRSET1,
                "1145", false
                ));
            AddIOMap(new iomapper(
                o2d("177711"), 1, "R1SET1",
                readRSET1, writeRSET1,
                "1145", false
                ));
            AddIOMap(new iomapper(
                o2d("177712"), 1, "R2SET1",
                readRSET1, writeRSET1,
                "1145", false
                ));
            AddIOMap(new iomapper(
                o2d("177713"), 1, "R3SET1",
                readRSET1, writeRSET1,
                "1145", false
                ));
            AddIOMap(new iomapper(
                o2d("177714"), 1, "R4SET1",
                readRSET1, writeRSET1,
                "1145", false
                ));
            AddIOMap(new iomapper(
                o2d("177715"), 1, "R5SET1",
                readRSET1, writeRSET1,
                "1145", false
                ));
            // 177716 and 177717 reach the supervisor and user stack pointers; the kernel one is at
            // 177706.
            AddIOMap(new iomapper(
                o2d("177716"), 1, "R6SUPER",
                readR6SUPER, writeR6SUPER,
                "1145", false
                ));
            AddIOMap(new iomapper(
                o2d("177717"), 1, "R6USER",
                readR6USER, writeR6USER,
                "1145", false
                ));
            // CTRL is an 8-word block starting at 177740; its handlers index controlReg by the
            // entry's index, 0 through 7.
            AddIOMap(new iomapper(
                o2d("177740"), 8, "CTRL",
                readCTRL, writeCTRL,
                "1170", false
                ));
            AddIOMap(new iomapper(
                 o2d("177760"), 1, "LSIZE",
                readSIZE, writeSIZE,
                "1170", false
                ));
            // LSIZE at 177760 is 0x3FFFF0, where address & 3 is 0, so it reads 0xEEFF. HSIZE at
            // 177762 is 0x3FFFF2, where address & 3 is 2, so it reads 0.
            AddIOMap(new iomapper(
                 o2d("177762"), 1, "HSIZE",
                readSIZE, writeSIZE,
                "1170", false
                ));
            AddIOMap(new iomapper(
                 o2d("177764"), 1, "SYSID",
                readSYSID, writeSYSID,
                "1170", false
                ));
            AddIOMap(new iomapper(
                 o2d("177766"), 1, "ERR",
                readCPUERR, writeCPUERR,
                "1170", false
                ));
            AddIOMap(new iomapper(
                 o2d("177770"), 1, "MBR",
                readMBR, writeMBR,
                "1170", false
                ));
            AddIOMap(new iomapper(
                 o2d("177772"), 1, "PIR",
                readPIR, writePIR,
                "1170", false
                ));
            AddIOMap(new iomapper(
                 o2d("177774"), 1, "SLR",
                readSLR, writeSLR,
                "", false
                ));
            // CNSW is registered out of address order; the order of registration has no effect,
            // since lookups are by key.
            AddIOMap(new iomapper(
                 o2d("177570"), 1, "CNSW",
                readCNSW, writeCNSW,
                "", false
                ));
            // PSW at 177776 ends up at 0x3FFFFE, the last word of the I/O page.
            AddIOMap(new iomapper(
                 o2d("177776"), 1, "PSW",
                readPSW, writePSW,
                "", false
                ));
            // Runs after all entries are added, so the control registers are reset on every
            // InitializeIOMapper call.
            InitializeDefaultValues();
        }

        /// <summary>
        /// Control-register index 4 takes the board type shifted into bits 4 and up; indexes 0, 1
        /// and 3 get fixed start values.
        /// </summary>
        private void InitializeDefaultValues()
        {
            regs.controlReg[0] = 0xFFE0;
            regs.controlReg[1] = 3;
            regs.controlReg[3] = 15;
            // DEFAULT_SYSTEM_TYPE is Type_5 shifted left 4, which is 0x50; indexes 2 and 5-7 are
            // not touched here.
            regs.controlReg[4] = (ushort)DEFAULT_SYSTEM_TYPE;
        }

        private void writeCNSW(uint address, ushort value, iomapper map)
        {
            // The write goes to the display register while the read below returns the switch
            // register, so reading back does not return the written value.
            regs.displayRegister = value;
        }
        private uint readCNSW(uint address, iomapper map)
        {
            // Returns the switch register with only its low 16 bits kept.
            return (uint)(regs.switchRegister & 0xFFFF);
        }
        private void writeSLR(uint address, ushort value, iomapper map)
        {
            // Only the high byte is programmable; the low byte is forced to 0xFF so a limit of
            // 0x0100 checks against 0x01FF.
            regs.StackLimit = (ushort)(value | 0xFF);
        }
        private uint readSLR(uint address, iomapper map)
        {
            // Only the high byte is returned, e.g. a stored 0x01FF reads back as 0x0100.
            return (uint)(regs.StackLimit & 0xFF00);
        }
        private void writePIR(uint address, ushort value, iomapper map)
        {
            // The store goes through setPIR rather than directly into the field.
            regs.setPIR(value);
        }
        private uint readPIR(uint address, iomapper map)
        {
            return regs.PIR;
        }
        private void writeMBR(uint address, ushort value, iomapper map)
        {
            // An even-address write stores only the low byte.
            if ((address & 1) == 0)
            {
                // A word write of 0x1234 to the even address stores 0x0034; odd-address byte
                // writes arrive here through WriteByteCpuMem with the whole merged word.
                value &= 0xFF;
            }
            regs.MicroprogramBreak = value;
        }
        private uint readMBR(uint address, iomapper map)
        {
            // Returns the stored value as is, without masking.
            return regs.MicroprogramBreak;
        }
        private void writeCPUERR(uint address, ushort value, iomapper map)
        {
            // Any write clears all error bits, regardless of value.
            regs.CPUError = 0;
        }
        private uint readCPUERR(uint address, iomapper map)
        {
            // Returns the accumulated error bits that Trap, fault and StackCheck OR in.
            return regs.CPUError;
        }

        private void writeSYSID(uint address, ushort value, iomapper map)
        {
            // CPU will ignore writes
        }

        private uint readSYSID(uint address, iomapper map)
        {
            // Always the constant DEFAULT_SYSID (0x02DF), whatever was written.
            return DEFAULT_SYSID;
        }

        private void writeSIZE(uint address, ushort value, iomapper map)
        {
            // CPU will ignore writes
        }
        private uint readSIZE(uint address, iomapper map)
        {
            // The low-size register is at an address that is a multiple of 4; its partner returns
            // 0.
            if ((address & 3) == 0)
            { //lo
                // Fixed value for the low size register, since SIZE writes are ignored.
                return 0xEEFF;
            }
            else
            {
                return 0;
            }
        }

        private void writeCTRL(uint address, ushort value, iomapper map)
        {
            if (regs.cpuType != CpuType.PDP_1170)
            {
                this.Trap(CpuPDP11.TRAP_BUS, CpuTrapFlags.Flag.NONE, TrapReason.FAULT);
            }

            // The word's position within the CTRL block, e.g. 177750 is the fifth word and gives
            // index 4.
            uint regNum = map.index;

            regs.controlReg[regNum] = value;
        }
        private uint readCTRL(uint address, iomapper map)
        {
            if (regs.cpuType != CpuType.PDP_1170)
            {
                this.Trap(CpuPDP11.TRAP_BUS, CpuTrapFlags.Flag.NONE, TrapReason.FAULT);
            }

            uint regNum = map.index;

            return regs.controlReg[regNum];
        }

        private uint readR6USER(uint address, iomapper map)
        {
            // readR6 decides whether the user SP is live in R[6] or saved in the MMU.
            return readR6(Registers.User);
        }
        private void writeR6SUPER(uint address, ushort value, iomapper map)
        {
            writeR6(value, Registers.Supervisor);
        }
        private uint readR6SUPER(uint address, iomapper map)
        {
            return readR6(Registers.Supervisor);
        }

        private void writeR6KERNEL(uint address, ushort value, iomapper map)
        {
            writeR6(value, Registers.Kernel);
        }
        private uint readR6KERNEL(uint address, iomapper map)
        {
            return readR6(Registers.Kernel);
        }

        private void writeR6USER(uint address, ushort value, iomapper map)
        {
            writeR6(value, Registers.User);
        }
        private uint readR7KERNEL(uint address, iomapper map)
        {
            // R7 has one copy regardless of mode or register set, so it is read directly.
            return regs.R[7];
        }
        private void writeR7KERNEL(uint address, ushort value, iomapper map)
        {
            regs.R[7] = value;
        }
        /// <summary>
        /// With the alternate register set selected in the PSW, set 1 is live in R and set 0 is
        /// held in R_alt; otherwise the reverse.
        /// </summary>
        private void writeRSET1(uint address, ushort value, iomapper map)
        {
            // Register number from the low three address bits, e.g. 177712 gives R2.
            uint regset = address & 7;
            if (regs.PSW_RegsetEnabled)
            {
                regs.R[regset] = value;
            }
            else
            {
                regs.MMU.R_alt[regset] = value;
            }
        }
        private uint readRSET1(uint address, iomapper map)
        {
            uint regset = address & 7;
            if (regs.PSW_RegsetEnabled)
            {
                return regs.R[regset];
            }
            else
            {
                return regs.MMU.R_alt[regset];
            }
        }
        private void writeRSET0(uint address, ushort value, iomapper map)
        {
            // Mirror of RSET1: set 0 is the live set only while the PSW register-set bit is clear.
            uint regset = address & 7;
            if (regs.PSW_RegsetEnabled)
            {
                regs.MMU.R_alt[regset] = value;
            }
            else
            {
                regs.R[regset] = value;
            }
        }
        private uint readRSET0(uint address, iomapper map)
        {
            uint regset = address & 7;
            if (regs.PSW_RegsetEnabled)
            {
                return regs.MMU.R_alt[regset];
            }
            else
            {
                return regs.R[regset];
            }
        }
        private void writeUDPAR(uint address, ushort value, iomapper map)
        {
            // Each per-mode PAR or PDR handler passes its address and a mode constant to one of
            // the four shared helpers.
            write_DPAR(address, value, Registers.User);
        }
        private uint readUDPAR(uint address, iomapper map)
        {
            return read_DPAR(address, Registers.User);
        }

        private void writeUIPAR(uint address, ushort value, iomapper map)
        {
            write_IPAR(address, value, Registers.User);
        }

        private uint readUIPAR(uint address, iomapper map)
        {
            return read_IPAR(address, Registers.User);
        }

        private void writeUDPDR(uint address, ushort value, iomapper map)
        {
            write_DPDR(address, value, Registers.User);
        }
        private uint readUDPDR(uint address, iomapper map)
        {
            return read_DPDR(address, Registers.User);
        }

        private void writeUIPDR(uint address, ushort value, iomapper map)
        {
            write_IPDR(address, value, Registers.User);
        }

        private uint readUIPDR(uint address, iomapper map)
        {
            return read_IPDR(address, Registers.User);
        }

        /// <summary>
        /// Shared by MMR1 and MMR2 so that their writes are discarded.
        /// </summary>
        private void writeIgnored(uint address, ushort value, iomapper map)
        {
        }
        private void writePSW(uint address, ushort value, iomapper map)
        {
            // Goes through setPSW, so any side effects of changing the PSW apply here too.
            regs.setPSW(value);
        }

        private uint readPSW(uint address, iomapper map)
        {
            return regs.ReadPSW();
        }

        /// <summary>
        /// Worked example: with MMR0 at 0x0080, a write of 0x0001 stores 0x0081, and a write of
        /// 0xFFFF stores 0xFFFF.
        /// </summary>
        private void writeMMR0(uint address, ushort value, iomapper map)
        {
            // Bit 7 of MMR0 cannot be written; it keeps its current value.
            regs.MMU.setMMR0((ushort)((value & 0xFF7F) | (regs.MMU.MMR0 & 0x0080)));
        }

        private uint readMMR0(uint address, iomapper map)
        {
            // Reads go through the MMU getter rather than the MMR0 field used in the write merge.
            return regs.MMU.getMMR0();
        }

        private uint readMMR1(uint address, iomapper map)
        {
            return regs.MMU.getMMR1();
        }

        private uint readMMR2(uint address, iomapper map)
        {
            return regs.MMU.getMMR2();
        }

        private void writeMMR3(uint address, ushort value, iomapper map)
        {
            // MMR3 controls D space per mode, the 22-bit mode and the Unibus map, as the MMU uses
            // them in translation.
            regs.MMU.setMMR3(value);
        }

        private uint readMMR3(uint address, iomapper map)
        {
            return regs.MMU.getMMR3();
        }

        private void writeKDPAR(uint address, ushort value, iomapper map)
        {
            write_DPAR(address, value, Registers.Kernel);
        }

        private uint readKDPAR(uint address, iomapper map)
        {
            return read_DPAR(address, Registers.Kernel);
        }

        private void writeKIPAR(uint address, ushort value, iomapper map)
        {
            write_IPAR(address, value, Registers.Kernel);
        }

        private uint readKIPAR(uint address, iomapper map)
        {
            return read_IPAR(address, Registers.Kernel);
        }

        private void writeKDPDR(uint address, ushort value, iomapper map)
        {
            write_DPDR(address, value, Registers.Kernel);
        }

        private uint readKDPDR(uint address, iomapper map)
        {
            return read_DPDR(address, Registers.Kernel);
        }

        private void writeKIPDR(uint address, ushort value, iomapper map)
        {
            write_IPDR(address, value, Registers.Kernel);
        }

        private uint readKIPDR(uint address, iomapper map)
        {
            return read_IPDR(address, Registers.Kernel);
        }

        private void writeSDPAR(uint address, ushort value, iomapper map)
        {
            write_DPAR(address, value, Registers.Supervisor);
        }

        private uint readSDPAR(uint address, iomapper map)
        {
            return read_DPAR(address, Registers.Supervisor);
        }

        private void writeSIPAR(uint address, ushort value, iomapper map)
        {
            write_IPAR(address, value, Registers.Supervisor);
        }

        private uint readSIPAR(uint address, iomapper map)
        {
            return read_IPAR(address, Registers.Supervisor);
        }

        private void writeSDPDR(uint address, ushort value, iomapper map)
        {
            write_DPDR(address, value, Registers.Supervisor);
        }

        private uint readSDPDR(uint address, iomapper map)
        {
            return read_DPDR(address, Registers.Supervisor);
        }



        private void writeSIPDR(uint address, ushort value, iomapper map)
        {
            write_IPDR(address, value, Registers.Supervisor);
        }

        private uint readSIPDR(uint address, iomapper map)
        {
            return read_IPDR(address, Registers.Supervisor);
        }

        private void writeUniMap(uint address, ushort value, iomapper map)
        {
            // The full physical address is passed on, and the MMU picks the map register from it.
            regs.MMU.writeUnibusMapping(address, value);
        }

        private uint readUnimap(uint address, iomapper map)
        {
            return regs.MMU.readUnibusMapping(address);
        }

        /// <summary>
        /// The stack pointer of the current mode lives in R[6]; the other modes' SPs are kept in
        /// the MMU's saved slots.
        /// </summary>
        private void writeR6(ushort value, int Mode)
        {
            // PSW_cm is compared with the mode constant, so a write for the current mode changes
            // the live SP and the saved slot is left as it is.
            if (regs.PSW_cm == Mode)
            {
                regs.R[6] = value;
            }
            else
            {
                regs.MMU.StackPointer[Mode] = value;
            }
        }

        private ushort readR6(int Mode)
        {
            if (regs.PSW_cm == Mode)
            {
                return regs.R[6];
            }
            else
            {
                return regs.MMU.StackPointer[Mode];
            }
        }

        /// <summary>
        /// Data PARs map to page slots 8-15. The value is stored shifted left 6 (64-byte units);
        /// writing a PAR clears the PDR's accessed and written bits (mask 0xFF0F).
        /// </summary>
        private void write_DPAR(uint address, ushort value, int Mode)
        {
            // Worked example: the second KDPAR word is at 0x3FF4F2; shifting right by 1 and
            // keeping 3 bits gives 1, plus 8 gives slot 9.
            uint ablock = ((address >> 1) & 7) + 8;
            // e.g. a value of 0x1234 is stored as 0x48D00; the largest 16-bit value shifted by 6
            // still fits in 22 bits.
            regs.MMU.PageAddressRegister[Mode, ablock] = (((uint)value) << 6) & 0x3FFFFF;
            regs.MMU.PageDescriptorRegister[Mode, ablock] &= 0xFF0F;
        }

        private uint read_DPAR(uint address, int Mode)
        {
            uint ablock = ((address >> 1) & 7) + 8;
            // Shifting right by 6 reverses the stored shift exactly, so a PAR reads back the value
            // that was written.
            return (regs.MMU.PageAddressRegister[Mode, ablock] >> 6);
        }

        private void write_IPAR(uint address, ushort value, int Mode)
        {
            // Instruction pages use slots 0-7 directly, from the same address bits as the data
            // helpers.
            uint ablock = (address >> 1) & 7;
            regs.MMU.PageAddressRegister[Mode, ablock] = (((uint)value) << 6) & 0x3FFFFF;
            regs.MMU.PageDescriptorRegister[Mode, ablock] &= 0xFF0F;
        }

        private uint read_IPAR(uint address, int Mode)
        {
            uint ablock = (address >> 1) & 7;
            return (regs.MMU.PageAddressRegister[Mode, ablock] >> 6);
        }

        private void write_DPDR(uint address, ushort value, int Mode)
        {
            // Same slot choice as write_DPAR, so a data PDR and PAR at the same offset describe
            // one page.
            uint bblock = ((address >> 1) & 7) + 8;
            // Writes mask to 0xFF0F, so software cannot set the accessed and written bits
            // directly.
            regs.MMU.PageDescriptorRegister[Mode, bblock] = (ushort)(value & 0xFF0F);
        }

        private uint read_DPDR(uint address, int Mode)
        {
            uint bblock = ((address >> 1) & 7) + 8;
            // Reads return the full stored descriptor, including the accessed and written bits
            // that translation sets.
            return regs.MMU.PageDescriptorRegister[Mode, bblock];
        }

        private void write_IPDR(uint address, ushort value, int Mode)
        {
            // Instruction PDRs use slots 0-7, with the same 0xFF0F mask as the data PDRs.
            uint bblock = ((address >> 1) & 7);
            regs.MMU.PageDescriptorRegister[Mode, bblock] = (ushort)(value & 0xFF0F);
        }

        private ushort read_IPDR(uint address, int Mode)
        {
            uint bblock = (address >> 1) & 7;
            // Same slot as read_IPAR; the cast keeps the low 16 bits.
            return (ushort)regs.MMU.PageDescriptorRegister[Mode, bblock];
        }

    }
}
