/*
 * Keeps the memory-management page tables as a word array mapped at the top of the 16-bit address
 * space, starting at 0xFE00 for the ND5 type and at 0xF800 otherwise. Write and Read serve
 * single-word accesses by address; when INFO logging is on, they rebuild the full entry around the
 * accessed word for a log line. The internal methods reach the same array by page table number and
 * VPN, and they pass entries as 32-bit values. Extended (SEXI) entries take two words, high word
 * first, while a normal entry is one word widened by ConvertFrom16BitPTE. SetPageUsed and
 * SetPageWritten write an entry back only when their flag is still clear.
 */
using Emulated.Lib;
using System;

namespace Emulated.HW.ND.CPU.ND100
{
    // Paging table operations

    public class PagingTables
    {
        /// <summary>
        /// Sets the array size and base address, and picks the extended-mode index formula in
        /// CalcPageTableAddress.
        /// </summary>
        internal CpuND100.MMSType mmsType;
        /// <summary>
        /// Indexed by bus address minus shadowRamAddress, so the normal and extended table areas
        /// share this one array.
        /// </summary>
        internal ushort[] shadowRam;
        /// <summary>
        /// Lowest address served: Read and Write ignore anything below it.
        /// </summary>
        internal uint shadowRamAddress;

        // Fields in SINTRAN Virtual Table Page
        const uint PGU_FLAG = 0x08000000;   // Page used
        /// <summary>
        /// Bits 27 and 28 lie inside the 0xFE000000 mask of the 16-bit conversions, so they survive
        /// a round trip through a normal entry as 0x0800 and 0x1000.
        /// </summary>
        const uint WIP_FLAG = 0x10000000;   // Write in progress

        /// <summary>
        /// Start addresses of the three table layouts; GetPTShadowAddress subtracts
        /// shadowRamAddress to turn them into array offsets.
        /// </summary>
        uint shadowRamNormalMode4pt = 0xFF00;
        uint shadowRamExtenedMode4pt = 0xFE00;
        uint shadowRamExtenedMode16pt = 0xF800;

        public PagingTables(CpuND100.MMSType mmstype)
        {
            mmsType = mmstype;
            if (mmsType == CpuND100.MMSType.ND5)
            {
                // 512 words span 0xFE00 to 0xFFFF, so every address that passes the range check in
                // Read or Write indexes inside the array.
                shadowRam = new ushort[512];
                shadowRamAddress = (uint)shadowRamExtenedMode4pt;
            } else
            {
                // 2048 words span 0xF800 to 0xFFFF and so also hold the 0xFE00 and 0xFF00 areas.
                shadowRam = new ushort[2048];
                shadowRamAddress = (uint)shadowRamExtenedMode16pt;

            }

            // Clear all entries that are not in use
            for (int i = 0; i < shadowRam.Length-1; i++)
            {
                shadowRam[i] = 0;
            }
        }


        /// <summary>
        /// Moves the seven flag and ring bits to the top of the 32-bit entry and keeps the 9-bit
        /// page number, e.g. 0x8201 becomes 0x82000001.
        /// </summary>
        private uint ConvertFrom16BitPTE(ushort value)
        {
            // P,PE,V,R,DIX - RPPPPPPPPP
            return ((uint)(value & 0xFE00) << 16) | (uint)(value & 0x1FF);
        }

        /// <summary>
        /// Inverse of ConvertFrom16BitPTE; page-number bits above bit 8 are dropped.
        /// </summary>
        private ushort ConvertTo16BitPTE(uint pageTableEntry)
        {
            // P,PE,V,R,PI,PPIH,DIX - RPPPPPPPPP
            return (ushort)((pageTableEntry & 0xFE000000) >> 16 | (uint)(pageTableEntry & 0x1FF));
        }

        /// <summary>
        /// Returns the entry index, which callers split into table (index &gt;&gt; 6) and VPN
        /// (index &amp; 0x3F).
        /// </summary>
        private uint CalcPageTableAddress(uint address, bool SEXI)
        {
            uint pageTableEntryAddress;

            if (SEXI == false)
            {
                // One word per entry, so the low byte indexes four tables of 64 entries.
                pageTableEntryAddress = address & 0x00FF;
            } else
            {
                if (mmsType==CpuND100.MMSType.ND5)
                {
                    // Two words per entry, so the offset is halved: 0xFE85 gives 0x42, which is
                    // table 1, VPN 2.
                    pageTableEntryAddress = ((address - 0xFE00 ) & 0x1FF) >> 1;
                }
                else
                {
                    pageTableEntryAddress = ((address - 0xF800 ) & 0x7FF) >> 1;
                }
            }

            return pageTableEntryAddress;
        }

        public void Write(uint address, ushort value, bool SEXI)
        {
            // Out-of-range writes are dropped silently.
            if (address < this.shadowRamAddress || address > 0xFFFF)
                return;

            uint aAddr = address - shadowRamAddress;
            shadowRam[aAddr] = value;

            if (Logger.IsLogEnabled(Logger.LogLevel.INFO))
            {
                uint aPTEAddress = CalcPageTableAddress(address, SEXI);
                uint aPT = aPTEAddress >> 6;


                uint pageTableEntry;
                if (SEXI==false)
                {
                    pageTableEntry = ConvertFrom16BitPTE((ushort)value);
                } else
                {
                    // An even address holds the high word, so the partner word is the next one;
                    // for an odd address it is the one before.
                    if ((address & 1) == 0)
                    {
                        pageTableEntry = ((uint)value << 16) | shadowRam[aAddr + 1];
                    } else
                    {
                        pageTableEntry = ((uint)shadowRam[aAddr - 1] << 16) | value;
                    }
                }
                Logger.Log($"PT W A={Numeric.Num2Str(address, 4)} PT={aPT} VPN={aPTEAddress & 0x3f} SEXI={SEXI}  V={Numeric.Num2Str(value, 4)}=> 0x{pageTableEntry:X8} ({GetPageTableEntryDebugInfo(pageTableEntry, SEXI)})", Logger.LogLevel.DEBUG); ;
                
            }
        }

        public ushort Read(uint address, bool SEXI)
        {
            if (address < shadowRamAddress || address > 0xFFFF)
                return 0;

            ushort value;
            // fe00 - 0xffff
            uint aAddr = address - shadowRamAddress;

            value = shadowRam[aAddr];

            if (Logger.IsLogEnabled(Logger.LogLevel.INFO))
            {
                uint aPTEAddress = CalcPageTableAddress(address, SEXI);
                uint aPT = aPTEAddress >> 6;

                uint pageTableEntry;
                if (SEXI == false)
                {
                    pageTableEntry = ConvertFrom16BitPTE((ushort)value);
                }
                else
                {
                    if ((address & 1) == 0)
                    {
                        pageTableEntry = ((uint)value << 16) | shadowRam[aAddr + 1];
                    }
                    else
                    {
                        pageTableEntry = ((uint)shadowRam[aAddr - 1] << 16) | value;
                    }
                }
                Logger.Log($"PT R A={Numeric.Num2Str(address, 4)} PT={aPT} VPN={aPTEAddress & 0x3f} SEXI={SEXI}  V={Numeric.Num2Str(value, 4)} <= 0x{pageTableEntry:X8} ({GetPageTableEntryDebugInfo(pageTableEntry, SEXI)})", Logger.LogLevel.INFO); ;
            }

            return value;
        }


        /// <summary>
        /// Returns an array index, not a bus address; e.g. for the non-ND5 type with SEXI in Four
        /// mode, table 2 and VPN 5 give (133 &lt;&lt; 1) + 0x600 = 0x70A, which is address 0xFF0A.
        /// </summary>
        internal ushort GetPTShadowAddress(uint pageTable, uint VPN,  bool SEXI, CpuND100.PageTableMode ptm)
        {
            uint offset = 0;
            if (SEXI)
            {
                switch (ptm)
                {
                    case CpuND100.PageTableMode.Four:
                        offset = shadowRamExtenedMode4pt - shadowRamAddress;
                        break;
                    case CpuND100.PageTableMode.Sixteen:
                        offset = shadowRamExtenedMode16pt - shadowRamAddress;
                        break;
                    default:
                        break;
                }
            }
            else
            {
                offset = shadowRamNormalMode4pt - shadowRamAddress;
            }

            // VPN must be below 64, or it spills into the table-number bits.
            uint addr = ((pageTable << 6) | VPN);
            if (SEXI)
            {
                // Doubled because each extended entry occupies two words.
                addr <<= 1;
            }

            addr += offset;

            return (ushort)addr;
        }

        internal uint GetPageTableEntry(uint pageTable, uint VPN, bool SEXI, CpuND100.PageTableMode ptm)
        {
            uint pte = 0;

            int ptAddr = GetPTShadowAddress(pageTable, VPN,SEXI, ptm);
            if (SEXI)
            {
                pte = ((uint)shadowRam[ptAddr] << 16) | (uint)shadowRam[ptAddr + 1];
            }
            else if (pageTable <= 3)
            {
                pte = ConvertFrom16BitPTE(shadowRam[ptAddr]);
            }

            return pte;
        }

        /// <summary>
        /// Writes the entry in the same layout that GetPageTableEntry reads; the result is always
        /// true.
        /// </summary>
        internal bool UpdatePageTableEntry(uint pageTable, uint VPN, bool SEXI, CpuND100.PageTableMode ptm, uint PTe)
        {
            int aAddr = GetPTShadowAddress(pageTable, VPN, SEXI,ptm);
            if (SEXI)
            {
                shadowRam[aAddr] = (ushort)(PTe >> 16);
                shadowRam[aAddr + 1] = (ushort)PTe;
            } else
            {
                shadowRam[aAddr] = ConvertTo16BitPTE(PTe);
            }

            return true;
        }

        internal uint SetPageUsed(uint pageTable, uint VPN, bool SEXI, CpuND100.PageTableMode ptm, uint PTe)
        {
            // Returns the entry with PGU set so the caller can keep using it; the array is written
            // only on the first use.
            if ((PTe & PGU_FLAG) == 0)
            {
                // Set used bit if not set - only update when not set otherwise performance suffer too much
                PTe = PTe | PGU_FLAG;
                UpdatePageTableEntry(pageTable, VPN, SEXI,ptm,PTe);

                if (Logger.IsLogEnabled(Logger.LogLevel.INFO))
                {
                    Logger.Log($"PageTable PGU - PT={pageTable} VPN={VPN} =>  Entry=0x{PTe:X8} ({GetPageTableEntryDebugInfo(PTe, SEXI)})", Logger.LogLevel.INFO);
                }
            }

            return PTe;
        }

        internal uint SetPageWritten(uint pageTable, uint VPN, bool SEXI, CpuND100.PageTableMode ptm, uint PTe)
        {
            // Set dirty bit in page table
            if ((PTe & WIP_FLAG) == 0)
            {
                // Set dirty bit if not set - only update when dirty otherwise performance suffer too much
                PTe = PTe | WIP_FLAG;
                // Same pattern as SetPageUsed, but for WIP: only the first write to a page costs
                // an array update.
                UpdatePageTableEntry(pageTable, VPN, SEXI, ptm,PTe);

                if (Logger.IsLogEnabled(Logger.LogLevel.INFO))
                {
                    Logger.Log($"PageTable WIP - PT={pageTable} VPN={VPN} =>  Entry=0x{PTe:X8} ({GetPageTableEntryDebugInfo(PTe, SEXI)})", Logger.LogLevel.INFO);
                }
            }

            return PTe;
        }



        /// <summary>
        /// Builds a flag list for log lines, e.g. 0x82000001 in normal mode gives
        /// "[WPM][R:1][PPN:0x0001]".
        /// </summary>
        public string GetPageTableEntryDebugInfo(ulong PTe, bool SEXI)
        {
            String s = "";
            ushort ppn=0;
            if (SEXI)
            {
                // Extended entries carry a 14-bit page number, normal ones 9 bits.
                ppn = (ushort)(PTe & 16383);
            } else
            {
                ppn = (ushort)(PTe & 511);
            }
            // All the flags and the ring live in the upper half of the entry.
            PTe >>= 16;
            if ((PTe & 0x8000) != 0) s += "[WPM]";
            if ((PTe & 0x4000) != 0) s += "[RPM]";
            if ((PTe & 0x2000) != 0) s += "[FPM]";
            if ((PTe & 0x1000) != 0) s += "[WIP]";
            if ((PTe & 0x0800) != 0) s += "[PGU]";
            // Ring is bits 9 and 10 of the upper half, giving values 0 to 3.
            int ring = (int)((PTe >> 9) & 0x03);
            s += $"[R:{ring}]";
            s += $"[PPN:0x{ppn:X4}]";

            return s;
        }
    }
}
