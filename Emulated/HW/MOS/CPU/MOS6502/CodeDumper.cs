/*
 * Builds a disassembly listing by following control flow from a start address instead of decoding
 * memory in one sweep. ScanAddress decodes one straight run, queuing JMP/JSR targets in jmps and
 * branch targets in branches. DumpCode then keeps taking the first queued address not yet decoded,
 * jump targets before branch targets, until none remain or a scan meets an unknown opcode. Decoded
 * text is stored per address in memoryCode, and operand addresses are marked in memoryData; both
 * are printed in address order. Operands are resolved through the shared CPU registers, so
 * DumpCode saves PC and the current instruction first and restores them in its finally block.
 */
using Emulated.HW.Common.Memory;
using Emulated.Lib;
using System.Collections.ObjectModel;

namespace Emulated.HW.MOS.CPU.MOS6502
{
    public class CodeDumper
    {
        List<string> _code;
        Registers _regs;
        MachineMemory _memory;
        Instructions _instructions;
        DisAssembler _disassembler;
        /// <summary>
        /// One slot for each 16-bit address.
        /// </summary>
        const int maxMemory = 65536;

        /// <summary>
        /// Pending targets, taken from the front; an address is queued only when it is neither
        /// queued already nor decoded.
        /// </summary>
        Collection<ushort> jmps;
        Collection<ushort> branches;

        /// <summary>
        /// Listing text per address. Null means not yet decoded, and that also decides whether a
        /// queued target still needs a scan.
        /// </summary>
        private Object[] memoryCode;
        /// <summary>
        /// Set for addresses used as operands by any instruction other than NOP, JSR and JMP, when
        /// the operand address is non-zero and the mode is not relative.
        /// </summary>
        private Object[] memoryData;


        public CodeDumper(Registers r, MachineMemory mem, Instructions ins, DisAssembler dis)
        {
            _regs = r;
            _memory = mem;
            _instructions = ins;
            _disassembler = dis;
        }

        private void Clear()
        {
            memoryCode = new Object[maxMemory];
            memoryData = new Object[maxMemory];

            jmps = new Collection<ushort>();
            branches = new Collection<ushort>();
        }

        /// <summary>
        /// Returns the code lines in address order, then a separator, then one line per data
        /// address. A data line shows the byte at that address, or "ROM/IO" where AddressInRom is
        /// true. If anything throws it logs the exception and returns null.
        /// </summary>
        public List<string> DumpCode(uint startAddress)
        {
            Clear();
            var savedPC = _regs.PC;
            var savedInstruction = _regs.CurrentInstruction;

            uint adr = startAddress;
            uint nextAddress = 0;
            bool exit = false;

            try
            {
                if (!ScanAddress(adr)) exit = true;

                while (!exit)
                {
                    // 0 stands for "no target found" in this loop.
                    nextAddress = 0x00;
                    while (jmps.Count > 0)
                    {
                        ushort jmpAddr = jmps[0];
                        jmps.RemoveAt(0);
                        if (memoryCode[jmpAddr] == null)
                        {
                            nextAddress = jmpAddr;
                            break;
                        }
                    }

                    while (branches.Count > 0 && nextAddress == 0x00)
                    {
                        ushort branchAddr = branches[0];
                        branches.RemoveAt(0);
                        if (memoryCode[branchAddr] == null)
                        {
                            nextAddress = branchAddr;
                            break;
                        }
                    }

                    if (nextAddress == 0x00)
                    {
                        exit = true;
                    }
                    else
                    {
                        if (!ScanAddress(nextAddress)) exit = true;
                    }
                }

                _code = new List<string>();
                for (int i = 0; i < maxMemory; i++)
                {
                    if (memoryCode[i] != null)
                    {
                        _code.Add((string)memoryCode[i]);
                    }
                }

                _code.Add("---------------- DATA -----------------");
                for (int i = 0; i < maxMemory; i++)
                {
                    if (memoryData[i] != null)
                    {
                        if (AddressInRom((ushort)i))
                        {
                            _code.Add(($"{i:X4} : ROM/IO"));
                        }
                        else
                        {
                            byte dataByte = _memory.ReadMemory((ushort)i);
                            _code.Add(($"{i:X4} : {dataByte:X2}"));
                        }
                    }
                }

                return _code;
            }
            catch (Exception e)
            {
                Logger.Dbg("CodeDumper failed. " + e.ToString(), Logger.LogLevel.Error);
            }
            finally
            {
                _regs.PC = savedPC;
                _regs.CurrentInstruction = savedInstruction;
            }
            return null;
        }

        /// <summary>
        /// Decodes straight on from startAddress. The run ends when a JMP lands on code already
        /// decoded, or when eight equal bytes of $00 or $FF start at the current address; other
        /// jumps, returns and branches do not stop it. Returns false as soon as a byte is not a
        /// known opcode, and keeps what was decoded up to then.
        /// </summary>
        bool ScanAddress(uint startAddress)
        {
            uint address = startAddress;
            string data = string.Empty;
            uint nextAdr = 0x00;
            bool breakout = true;

            while (breakout)
            {
                byte opCode = _memory.ReadMemory(address);
                _regs.CurrentInstruction = _instructions.LookupInstruction(opCode);
                if (_regs.CurrentInstruction == null)
                {
                    return false;
                }

                // The operand address is resolved through the shared CPU registers; DumpCode
                // restores the PC and current instruction afterwards.
                _regs.PC = (ushort)(address + 1);
                _instructions.CalculateAbsoluteAddress(_regs.CurrentInstruction.Adressingmode);

                // A zero operand address or a relative mode is not recorded as data.
                if (_regs.AddressAbsolute != 0x00 && _regs.CurrentInstruction.Adressingmode != AdressingMode.Relative)
                {
                    switch (_regs.CurrentInstruction.OpCodeName)
                    {
                        case "NOP":
                            break;
                        case "JSR":
                            break;
                        case "JMP":
                            break;
                        default:
                            memoryData[_regs.AddressAbsolute] = true;
                            break;
                    }
                }

                _instructions.fetch();

                // DissasmLine gives the listing text and the address of the following instruction,
                // where the run continues.
                nextAdr = _disassembler.DissasmLine(address, out data);
                memoryCode[address] = data;

                if (_regs.CurrentInstruction.Adressingmode == AdressingMode.Relative)
                {

                    // The branch target is taken from AddressAbsolute as resolved above.
                    if (!branches.Contains(_regs.AddressAbsolute) && memoryCode[_regs.AddressAbsolute] == null)
                    {
                        branches.Add(_regs.AddressAbsolute);
                    }
                }

                if ((_regs.CurrentInstruction.OpCodeName == "JMP") || (_regs.CurrentInstruction.OpCodeName == "JSR"))
                {
                    // Targets for which AddressInRom is true are not followed.
                    if (!AddressInRom(_regs.AddressAbsolute) && !jmps.Contains(_regs.AddressAbsolute) && memoryCode[_regs.AddressAbsolute] == null)
                    {
                        jmps.Add(_regs.AddressAbsolute);
                    }
                }

                if (_regs.CurrentInstruction.OpCodeName == "JMP")
                {
                    if (memoryCode[_regs.AddressAbsolute] != null)
                    {
                        breakout = false;
                    }
                }

                if (opCode == 0x00 || opCode == 0xff)
                {
                    byte count = 0;
                    // The current byte was already listed above. E.g. eight $00 bytes at
                    // $1000–$1007 leave $1000 listed and then end the run.
                    for (uint i = address; i < address + 8; i++)
                    {
                        if (_memory.ReadMemory(i) == opCode)
                        {
                            count++;
                        }
                    }

                    if (count >= 8)
                    {
                        breakout = false;
                    }
                }

                if (breakout)
                {
                    address = nextAdr;
                }
            }
            return true;
        }

        /// <summary>
        /// $A000 and up counts as ROM or I/O except $C000–$CFFF: $9FFF and $C800 give false, $A000
        /// and $D000 give true.
        /// </summary>
        private bool AddressInRom(ushort addressAbsolute)
        {
            if (addressAbsolute < 0xA000) return false;
            if (addressAbsolute >= 0xC000 && addressAbsolute <= 0xCFFF) return false; // C64 work ram to be able to Dissasm RAM
            return true;
        }
    }
}
