/*
 * Emulates the CPU's own register block at the top of physical memory by routing each access to a
 * handler that reads or updates the register state of the attached PDP-11 CPU. The byte and word
 * Read/Write overrides all funnel into ReadWriteValue. ReadWriteValue picks the first MemHandler
 * whose range holds the address and calls its delegate with data -1 for a read or the non-negative
 * value for a write. Handlers merge writes into the current register with insertData and return
 * the resulting word, -1 when nothing applies, or -2 once a PSW write is applied. ReadWriteValue
 * then cuts byte accesses down to the addressed byte. AttachCPU must run before any access, since
 * every handler dereferences cpuRef.
 */
using System.Collections.ObjectModel;

using Emulated.HW.Common.CPU;
using Emulated.HW.DEC.CPU.PDP11;
using Emulated.Lib;

using static Emulated.Lib.Logger;

namespace Emulated.HW.DEC.UniBus;

public class UniBusCpuMem : UniBusDeviceBase {
    /// <summary>
    /// Set only by AttachCPU; every register handler reads and writes through it.
    /// </summary>
    internal CpuPDP11 cpuRef;
    /// <summary>
    /// Value the 0x3FFFF4 register reads as on an 11/70; writes there are merged but never stored.
    /// </summary>
    private readonly int DEFAULT_SYSID = 0x1234;

    /// <summary>
    /// Value forced into the control register slot at 0x3FFFE8 on every access.
    /// </summary>
    private int DEFAULT_SYSTEM_TYPE = 0x50;

    /// <summary>
    /// Filled once by InitializeVectors and scanned in insertion order, so the first matching range
    /// wins.
    /// </summary>
    private Collection<MemHandler> memHandlers = new();

    /// <summary>
    /// The default window runs from 0x3FE000 for 8192 bytes, ending at 0x3FFFFF, which covers every
    /// handler address added in InitializeVectors.
    /// </summary>
    private const int PDP11_CPURegisterStart = 0x3FE000; // 11/70 cpu control reg start
    private const int PDP11_CPULen = 8192;

    public UniBusCpuMem(uint start_address = PDP11_CPURegisterStart, uint length = PDP11_CPULen,
        string name = "CPU MEM") : base(start_address, length, name, 7) {
        // Handlers are registered here, so lookups work at once, but they cannot run until
        // AttachCPU supplies the CPU.
        InitializeVectors();
    }

    public void AttachCPU(CpuBase cpu) {
        // The cast throws InvalidCastException if the CPU is not a CpuPDP11.
        cpuRef = (CpuPDP11)cpu;
    }

    /// <summary>
    /// Merges a write into the current register value, or returns original unchanged for a read
    /// (data &lt; 0). An odd address holds the high byte: original 0x1234 with byte 0xAB at the odd
    /// address gives 0xAB34, and at the even address gives 0x12AB. A word write at an even address
    /// returns data as is. A word access at an odd address sets the odd-address error bit and
    /// traps, yet still goes on to merge as a byte.
    /// </summary>
    private int insertData(int original, int physicalAddress, int data, bool byteFlag) {
        if ((physicalAddress & 1) != 0) {
            if (!byteFlag) {
                cpuRef.regs.CPUError |= Registers.CPUError_OddAddress;
                cpuRef.Trap(CpuBase.TrapVector.ODD_ADDRESS_EMIT_TRAP, CpuTrapFlags.Flag.NONE,
                    CpuPDP11.TrapReason.UNKNOWN);
            }

            if (data >= 0) {
                data = ((data << 8) & 0xFF00) | (original & 0xFF);
            } else {
                data = original;
            }
        } else if (data >= 0) {
            if (byteFlag) {
                data = (original & 0xFF00) | (data & 0xFF);
            }
        } else {
            data = original; // hack
        }

        return data;
    }

    public override uint Read(uint address) {
        // assume we are a byteflag
        int ret = ReadWriteValue(address, -1, true);
        if (IsLogEnabled(LogLevel.UniBus_CPUMEM)) {
            Log($"CPUMEM ReadB: @{address.Num2Str(4)} {ret.Num2Str(4)} [{MemoryName}]", LogLevel.UniBus_CPUMEM);
        }

        // A -1 result (no handler or no value) becomes 0xFFFFFFFF after the cast.
        return (uint)ret;
    }

    public override uint ReadW(uint address) {
        int ret = ReadWriteValue(address, -1);
        if (IsLogEnabled(LogLevel.UniBus_CPUMEM)) {
            Log($"CPUMEM ReadW: @{address.Num2Str(4)} {ret.Num2Str(4)}  [{MemoryName}]", LogLevel.UniBus_CPUMEM);
        }

        return (uint)ret;
    }

    public override bool WriteW(uint address, ushort value) {
        int ret = ReadWriteValue(address, value);
        if (IsLogEnabled(LogLevel.UniBus_CPUMEM)) {
            Log($"CPUMEM WriteW: @{address.Num2Str(4)} {value.Num2Str(4)} => {ret.Num2Str(4)}  [{MemoryName}]",
                LogLevel.UniBus_CPUMEM);
        }

        // A -2 from a handler has already become 0 in ReadWriteValue, so an applied PSW write also
        // counts as success.
        return ret >= 0;
    }

    public override bool Write(uint address, byte value) {
        // assume we are a byteflag
        int ret = ReadWriteValue(address, value, true);
        if (IsLogEnabled(LogLevel.UniBus_CPUMEM)) {
            Log($"CPUMEM WriteB: @{address.Num2Str(4)} {((ushort)value).Num2Str(4)} => {ret.Num2Str(4)}   [{MemoryName}]",
                LogLevel.UniBus_CPUMEM);
        }

        return ret >= 0;
    }

    /// <summary>
    /// Linear scan with inclusive bounds; returns null when no handler covers the address.
    /// </summary>
    internal MemHandler getMemHandler(uint address) {
        foreach (MemHandler mh in memHandlers) {
            if (address >= mh.startAddress && address <= mh.endAddress) {
                return mh;
            }
        }

        return null;
    }

    /// <summary>
    ///     Initialize the custom vectors that read/write certain devices.
    /// </summary>
    internal void InitializeVectors() {
        // 0x3FFFC0 covers the general registers, stack pointers, PSW and the other CPU control
        // registers; 0x3FFF80 the mode 3 page registers; 0x3FFF40 MMR0-2 and the display register;
        // 0x3FF540 MMR3; 0x3FF4C0 and 0x3FF480 the mode 0 and mode 1 page registers.
        memHandlers.Add(new MemHandler(0x3FFFC0, 0, ReadWriteHigh));
        memHandlers.Add(new MemHandler(0x3FFF80, 0, ReadWriteMMU_mode3));
        memHandlers.Add(new MemHandler(0x3FFF40, 0, ReadWriteMMR));
        memHandlers.Add(new MemHandler(0x3FF540, 0, ReadWriteMMR3));
        memHandlers.Add(new MemHandler(0x3FF4C0, 0, ReadWriteMMU_mode0));
        memHandlers.Add(new MemHandler(0x3FF480, 0, ReadWriteMMU_mode1));

        // Both ranges go to the same map handler, which receives the full address.
        memHandlers.Add(new MemHandler(0x3FF0C0, 0, ReadWriteUniBusMap));
        memHandlers.Add(new MemHandler(0x3FF080, 0, ReadWriteUniBusMap));
    }

    /// <summary>
    ///     Routine to handle physical reads/writes, std returns -1 for data if not found
    /// </summary>
    /// <param name="physicalAddress"></param>
    /// <param name="data"></param>
    /// <param name="byteFlag"></param>
    /// <returns></returns>
    internal int ReadWriteValue(uint physicalAddress, int data, bool byteFlag = false) {
        try {
            int ret = -1;
            // The handler gets the raw address, including the low byte-select bit, and decides
            // itself how to treat odd addresses.
            MemHandler mh = getMemHandler(physicalAddress);
            if (mh != null) {
                ret = mh.Execute((int)physicalAddress, data, byteFlag);
                // The PSW write path returns -2 to report that the write is applied; it becomes 0
                // and skips byte narrowing.
                if (ret == -2) {
                    return 0;
                }
            } else {
                // An address with no handler traps and returns -1 without touching CPU state.
                GenerateTrap(CpuBase.TrapVector.ODD_ADDRESS_EMIT_TRAP, 0x10, physicalAddress);
                return ret;
            }

            // Byte narrowing: a word result of 0xAB34 gives 0xAB at the odd address and 0x34 at
            // the even one. A -1 result passes through unchanged.
            if (byteFlag && ret >= 0) {
                if ((physicalAddress & 1) != 0) {
                    ret >>= 8;
                } else {
                    ret &= 0xFF;
                }
            }

            return ret;
        }

        catch (Exception e) {
            throw;
        }
    }

    private int ReadWriteHigh(int physicalAddress, int data, bool byteFlag) {
        int ret = -1;
        var regNum = 0;
        // Dispatch ignores the byte-select bit, so both bytes of a register reach the same case,
        // and each case checks bit 0 itself where it matters.
        switch (physicalAddress & ~1) {
            case 0x3FFFFE: // PSW
                // For a read, data is -1, so only the current PSW comes back and setPSW is
                // skipped.
                ret = insertData(cpuRef.regs.ReadPSW(), physicalAddress, data, byteFlag);
                if (ret >= 0 && data >= 0) {
                    cpuRef.regs.setPSW((ushort)ret);
                    return -2;
                }

                break;
            case 0x3FFFFC: // STACKLIMIT
                ret = insertData(cpuRef.regs.StackLimit, physicalAddress, data, byteFlag);
                if (ret >= 0) {
                    if (data >= 0) {
                        // The low byte is stored as 0xFF and cleared again on return, so only the
                        // high byte matters: writing 0x0400 stores 0x04FF and returns 0x0400.
                        cpuRef.regs.StackLimit = (ushort)(ret | 0xff); // limit
                    }

                    ret &= 0xFF00; // & off low again
                }

                break;
            case 0x3FFFFA:
                ret = insertData(cpuRef.regs.PIR, physicalAddress, data, byteFlag);
                if (ret >= 0 && data >= 0) {
                    cpuRef.regs.setPIR((ushort)ret);
                }

                break;
            // Models on other CPUs trap here and return -1.
            case 0x3FFFF6:
                if (cpuRef.regs.cpuType != CpuType.PDP_1170) {
                    cpuRef.Trap(CpuBase.TrapVector.ODD_ADDRESS_EMIT_TRAP, CpuTrapFlags.Flag.NONE,
                        CpuPDP11.TrapReason.FAULT);
                } else {
                    ret = insertData(cpuRef.regs.CPUError, physicalAddress, data, byteFlag);
                    if (ret >= 0 && data >= 0) {
                        // On an 11/70, any write clears the whole error register and returns 0,
                        // whatever bits were written.
                        ret = cpuRef.regs.CPUError = 0;
                    }
                }

                break;
            case 0x3FFFF4:
                // system id
                if (cpuRef.regs.cpuType != CpuType.PDP_1170) {
                    cpuRef.Trap(CpuBase.TrapVector.ODD_ADDRESS_EMIT_TRAP, CpuTrapFlags.Flag.NONE,
                        CpuPDP11.TrapReason.FAULT);
                } else {
                    ret = insertData(DEFAULT_SYSID, physicalAddress, data, byteFlag);
                }

                break;
            case 0x3FFFF2:
                if (cpuRef.regs.cpuType != CpuType.PDP_1170) {
                    cpuRef.Trap(CpuBase.TrapVector.ODD_ADDRESS_EMIT_TRAP, CpuTrapFlags.Flag.NONE,
                        CpuPDP11.TrapReason.FAULT);
                } else {
                    // Reads as 0 on an 11/70; writes are merged into the result but not kept.
                    ret = insertData(0, physicalAddress, data, byteFlag);
                }

                break;
            case 0x3FFFF0:
                if (cpuRef.regs.cpuType != CpuType.PDP_1170) {
                    cpuRef.Trap(CpuBase.TrapVector.ODD_ADDRESS_EMIT_TRAP, CpuTrapFlags.Flag.NONE,
                        CpuPDP11.TrapReason.FAULT);
                } else {
                    // WCS hack
                    ret = insertData(0xEEFF, physicalAddress, data, byteFlag);
                }

                break;
            case 0x3FFFCE:
                // The odd byte address reaches the mode 3 stack pointer and the even one the mode
                // 1 stack pointer. If that mode is active, the live R6 holds the value; otherwise
                // its saved copy in MMU.StackPointer does. The whole data value is stored without
                // insertData.
                if ((physicalAddress & 01) != 0) {
                    if (cpuRef.regs.ActiveMMUMode == 3) {
                        if (data >= 0) {
                            cpuRef.regs.R[6] = (ushort)data;
                        }

                        ret = cpuRef.regs.R[6];
                    } else {
                        if (data >= 0) {
                            cpuRef.regs.MMU.StackPointer[3] = (ushort)data;
                        }

                        ret = cpuRef.regs.MMU.StackPointer[3];
                    }
                } else {
                    if (cpuRef.regs.ActiveMMUMode == 1) {
                        if (data >= 0) {
                            cpuRef.regs.R[6] = (ushort)data;
                        }

                        ret = cpuRef.regs.R[6];
                    } else {
                        if (data >= 0) {
                            cpuRef.regs.MMU.StackPointer[1] = (ushort)data;
                        }

                        ret = cpuRef.regs.MMU.StackPointer[1];
                    }
                }

                return ret;
            case 0x3FFFC8:
            case 0x3FFFCA:
            case 0x3FFFCC:
                // The address low bits pick the register: 0x3FFFC8, 0x3FFFCA and 0x3FFFCC give 0,
                // 2 and 4, and the odd byte addresses give 1, 3 and 5. When PSW bit 0x800 is set,
                // this group is the live register file.
                regNum = physicalAddress & 7;
                if ((cpuRef.regs.PSW & 0x800) != 0) {
                    if (data >= 0) {
                        cpuRef.regs.R[regNum] = (ushort)data;
                    }

                    ret = cpuRef.regs.R[regNum];
                } else {
                    if (data >= 0) {
                        cpuRef.regs.MMU.R_alt[regNum] = (ushort)data;
                    }

                    ret = cpuRef.regs.MMU.R_alt[regNum];
                }

                return ret;
            case 0x3FFFC6:
                // The odd byte address gives R7 directly. The even one gives the mode 0 stack
                // pointer, live in R6 only while mode 0 is active.
                if ((physicalAddress & 1) != 0) {
                    if (data >= 0) {
                        cpuRef.regs.R[7] = (ushort)data;
                    }

                    ret = cpuRef.regs.R[7];
                } else {
                    if (cpuRef.regs.ActiveMMUMode == 0) {
                        if (data >= 0) {
                            cpuRef.regs.R[6] = (ushort)data;
                        }

                        ret = cpuRef.regs.R[6];
                    } else {
                        if (data >= 0) {
                            cpuRef.regs.MMU.StackPointer[0] = (ushort)data;
                        }

                        ret = cpuRef.regs.MMU.StackPointer[0];
                    }
                }

                return ret;
            case 0x3FFFC0:
            case 0x3FFFC2:
            case 0x3FFFC4:
                // The mirror of the 0x3FFFC8 group: when PSW bit 0x800 is set, this group reaches
                // the alternate set, and otherwise the live registers.
                regNum = physicalAddress & 7;
                if ((cpuRef.regs.PSW & 0x800) != 0) {
                    if (data >= 0) {
                        cpuRef.regs.MMU.R_alt[regNum] = (ushort)data;
                    }

                    ret = cpuRef.regs.MMU.R_alt[regNum];
                } else {
                    if (data >= 0) {
                        cpuRef.regs.R[regNum] = (ushort)data;
                    }

                    ret = cpuRef.regs.R[regNum];
                }

                return ret;
            case 0x3FFFF8:
            case 0x3FFFE0:
            case 0x3FFFE2:
            case 0x3FFFE4:
            case 0x3FFFE6:
            case 0x3FFFE8:
            case 0x3FFFEA:
            case 0x3FFFEC:
            case 0x3FFFEE:
                if ((physicalAddress & ~1) == 0x3FFFF8) {
                    // Without MFPT, an even-address write to 0x3FFFF8 keeps only its low byte.
                    if (!cpuRef.regs.cpuConfig.HasMFPT) {
                        if (data >= 0) {
                            if ((physicalAddress & 1) == 0) {
                                data &= 0xFF;
                            }
                        }
                    }
                }

                if (cpuRef.regs.cpuType != CpuType.PDP_1170) {
                    cpuRef.Trap(CpuBase.TrapVector.ODD_ADDRESS_EMIT_TRAP, CpuTrapFlags.Flag.NONE,
                        CpuPDP11.TrapReason.FAULT);
                } else {
                    // Slot index is the word offset from 0x3FFFE0: 0x3FFFE8 gives 4, 0x3FFFF8
                    // gives 12, and the odd byte address 0x3FFFE9 also gives 4.
                    regNum = (physicalAddress - 0x3FFFE0) >> 1;
                    ret = insertData(cpuRef.regs.controlReg[regNum], physicalAddress, data, byteFlag);
                    if (ret >= 0) {
                        // The slots at 0x3FFFE0, E2, E6 and E8 are forced to fixed values on every
                        // read or write. The forced value is stored back and returned, so writes
                        // to them have no effect.
                        if ((physicalAddress & ~1) == 0x3FFFE6) {
                            ret = 0x0f;
                        }

                        if ((physicalAddress & ~1) == 0x3FFFE2) {
                            ret = 3;
                        }

                        if ((physicalAddress & ~1) == 0x3FFFE0) {
                            ret = 0xffe0;
                        }

                        if ((physicalAddress & ~1) == 0x3FFFE8) {
                            ret = DEFAULT_SYSTEM_TYPE;
                        }

                        cpuRef.regs.controlReg[regNum] = (ushort)ret;
                    }
                }

                break;
            default:
                //illegal
                cpuRef.regs.CPUError |= Registers.CPUError_UNIBUSTimeout;
                cpuRef.Trap(CpuBase.TrapVector.ODD_ADDRESS_EMIT_TRAP, CpuTrapFlags.Flag.NONE,
                    CpuPDP11.TrapReason.FAULT);
                break;
        }

        return ret;
    }

    private int ReadWriteMMU_mode3(int physicalAddress, int data, bool byteFlag) {
        int ret = -1;
        // Word offset within the 32-word block: 0x3FFF80 gives 0, and 0x3FFFA0 gives 16. Offsets
        // 0-15 are page descriptors and 16-31 page address registers.
        int page = (physicalAddress >> 1) & 31;
        try {
            if (page <= 15) {
                //page descriptor
                ret = insertData((int)cpuRef.regs.MMU.PageDescriptorRegister[3, page], physicalAddress, data, byteFlag);
                if (ret >= 0) {
                    // The value is stored back masked to 0xFF0F even on a read, because insertData
                    // returns the current value when data is -1.
                    cpuRef.regs.MMU.PageDescriptorRegister[3, page] = (uint)(ret & 0xFF0F);
                }
            } else {
                page &= 15;
                // The address register is exposed shifted right by 6 and stored shifted left:
                // writing 0x0100 stores 0x4000.
                ret = insertData((int)(cpuRef.regs.MMU.PageAddressRegister[3, page] >> 6), physicalAddress, data,
                    byteFlag);
                if (ret >= 0) {
                    cpuRef.regs.MMU.PageAddressRegister[3, page] = (uint)(ret << 6);
                    // Any access to a page address register also clears bits 4-7 of that page's
                    // descriptor.
                    cpuRef.regs.MMU.PageDescriptorRegister[3, page] &= 0xFF0F;
                }
            }
        } catch (Exception) {
        }

        return ret;
    }


    /// <summary>
    /// Same layout and masking as ReadWriteMMU_mode3, applied to mode 0 registers from 0x3FF4C0,
    /// with no exception guard.
    /// </summary>
    private int ReadWriteMMU_mode0(int physicalAddress, int data, bool byteFlag) {
        int ret = -1;
        int page = (physicalAddress >> 1) & 31;
        if (page <= 15) {
            //page descriptor
            ret = insertData((int)cpuRef.regs.MMU.PageDescriptorRegister[0, page], physicalAddress, data, byteFlag);
            if (ret >= 0) {
                cpuRef.regs.MMU.PageDescriptorRegister[0, page] = (uint)(ret & 0xFF0F);
            }
        } else {
            page &= 15;
            ret = insertData((int)(cpuRef.regs.MMU.PageAddressRegister[0, page] >> 6), physicalAddress, data, byteFlag);
            if (ret >= 0) {
                cpuRef.regs.MMU.PageAddressRegister[0, page] = (uint)(ret << 6);
                cpuRef.regs.MMU.PageDescriptorRegister[0, page] &= 0xFF0F;
            }
        }

        return ret;
    }

    /// <summary>
    /// Same as the mode 0 handler, for mode 1 registers from 0x3FF480.
    /// </summary>
    private int ReadWriteMMU_mode1(int physicalAddress, int data, bool byteFlag) {
        int ret = -1;
        int page = (physicalAddress >> 1) & 31;
        if (page <= 15) {
            //page descriptor
            ret = insertData((int)cpuRef.regs.MMU.PageDescriptorRegister[1, page], physicalAddress, data, byteFlag);
            if (ret >= 0) {
                cpuRef.regs.MMU.PageDescriptorRegister[1, page] = (uint)(ret & 0xFF0F);
            }
        } else {
            page &= 15;
            ret = insertData((int)(cpuRef.regs.MMU.PageAddressRegister[1, page] >> 6), physicalAddress, data, byteFlag);
            if (ret >= 0) {
                cpuRef.regs.MMU.PageAddressRegister[1, page] = (uint)(ret << 6);
                cpuRef.regs.MMU.PageDescriptorRegister[1, page] &= 0xFF0F;
            }
        }

        return ret;
    }

    private int ReadWriteMMR(int physicalAddress, int data, bool byteFlag) {
        // Starts at 0, not -1, so an unknown address here returns 0 after the trap.
        int ret = 0;
        switch (physicalAddress & ~1) {
            case 0x3FFF7E: // MMR2
                ret = insertData(cpuRef.regs.MMU.MMR2, physicalAddress, data, byteFlag);
                if (ret >= 0) {
                    cpuRef.regs.MMU.MMR2 = (ushort)ret;
                }

                break;
            case 0x3FFF7C: // MMR1
                // Writes are ignored. A nonzero high byte swaps the bytes on read: 0x0A15 reads as
                // 0x150A.
                ret = cpuRef.regs.MMU.MMR1;
                if ((ret & 0xff00) != 0) {
                    ret = (ushort)(((ret << 8) | (ret >> 8)) & 0xffff);
                }

                break;
            case 0x3FFF7A: // MMR0
                // Before the access, bits 1-6 are refreshed from LastPage, so a read sees the
                // current page.
                if (cpuRef.regs.MMU.MMR0_UpdateAllowed) {
                    cpuRef.regs.MMU.MMR0 = (ushort)((cpuRef.regs.MMU.MMR0 & 0xF381) | (cpuRef.regs.MMU.LastPage << 1));
                }

                ret = insertData(cpuRef.regs.MMU.MMR0, physicalAddress, data, byteFlag);
                if (ret >= 0) {
                    if (data >= 0) {
                        // A write stores only the bits in 0xF381 and reloads LastPage from bits
                        // 1-6; a write that freezes MMR0 keeps the live page there.
                        ret = (ret & 0xF381) | ((ret & RegistersMMU.MMR0_FREEZE) != 0 && cpuRef.regs.MMU.MMR0_UpdateAllowed ? cpuRef.regs.MMU.LastPage << 1 : 0);
                        cpuRef.regs.MMU.MMR0 = (ushort)ret;
                        cpuRef.regs.MMU.LastPage = (ushort)(ret >> 1 & 0x3f);
                    }
                }

                break;
            case 0x3FFF78: // Display
                // One address, two registers: reads return the switch register and writes store
                // the display register.
                if (data < 0) {
                    ret = cpuRef.regs.switchRegister & 0xffff;
                } else {
                    ret = insertData(cpuRef.regs.displayRegister, physicalAddress, data, byteFlag);
                    if (ret >= 0) {
                        cpuRef.regs.displayRegister = (ushort)ret;
                    }
                }

                break;
            default:
                cpuRef.regs.CPUError |= Registers.CPUError_UNIBUSTimeout;
                cpuRef.Trap(CpuBase.TrapVector.ODD_ADDRESS_EMIT_TRAP, CpuTrapFlags.Flag.NONE,
                    CpuPDP11.TrapReason.FAULT);
                break;
        }

        return ret;
    }

    private int ReadWriteUniBusMap(int physicalAddress, int data, bool byteFlag) {
        int ret = -1;
        // Only the 11/70 has this map; other models trap and return -1.
        if (cpuRef.regs.cpuType != CpuType.PDP_1170) {
            cpuRef.Trap(CpuBase.TrapVector.ODD_ADDRESS_EMIT_TRAP, CpuTrapFlags.Flag.NONE,
                CpuPDP11.TrapReason.FAULT);
        } else {
            if (data >= 0) {
                // The whole data word goes to the map, even for a byte write, and the address
                // chooses the entry.
                cpuRef.regs.MMU.writeUnibusMapping((uint)physicalAddress, (ushort)data);
                ret = data;
            } else {
                ret = cpuRef.regs.MMU.readUnibusMapping((uint)physicalAddress);
            }
        }

        return ret;
    }

    private int ReadWriteMMR3(int physicalAddress, int data, bool byteFlag) {
        int ret = -1;
        // Only the word at 0x3FF54E (either byte) is valid in this range; any other address sets
        // the UNIBUS timeout bit and traps.
        if ((physicalAddress & ~1) == 0x3FF54E) {
            ret = insertData(cpuRef.regs.MMU.MMR3, physicalAddress, data, byteFlag);
            if (ret >= 0 && data >= 0) {
                // 11/70 max memory so drop bit
                if (!cpuRef.regs.cpuConfig.HasUnibusMap) {
                    // Without a UNIBUS map, bits 4 and 5 are cleared before storing.
                    ret &= ~0x30;
                }

                cpuRef.regs.MMU.MMR3 = (ushort)ret;
            }
        } else {
            //illegal
            cpuRef.regs.CPUError |= Registers.CPUError_UNIBUSTimeout;
            cpuRef.Trap(CpuBase.TrapVector.ODD_ADDRESS_EMIT_TRAP, CpuTrapFlags.Flag.NONE,
                CpuPDP11.TrapReason.FAULT);
        }

        return ret;
    }

    /// <summary>
    ///     Not required for UniBus - Reset Routine to intialize the module
    /// </summary>
    public override void Reset() {
    }
}
